using System.Windows;
using System.Windows.Controls;
using DraroNor.App.Dialogs;
using static DraroNor.App.Dialogs.Dlg;
using static DraroNor.Core.Loc;

namespace DraroNor.App.Tools;

/// <summary>
/// The random student: the class's names (one per line, kept in the settings), a random pick —
/// optionally nobody twice until everyone had a turn — and random groups of a chosen size.
/// </summary>
public static class StudentPicker
{
    /// <summary>Who was already picked while "don't repeat" is on; kept while the app runs.</summary>
    static readonly HashSet<string> Picked = [];
    static bool _noRepeat;

    public static void Show(Window owner)
    {
        var win = Dlg.Make(T("picker"), width: 720, height: 760, owner: owner);
        var stack = new StackPanel { Margin = new Thickness(26) };
        stack.Children.Add(new TextBlock { Text = T("picker"), FontSize = 28, FontWeight = FontWeights.SemiBold, Foreground = Ink });
        stack.Children.Add(Lbl(T("names"), true));
        var names = new TextBox
        {
            Text = Svc.Settings.StudentNames, Width = 640, Height = 170, AcceptsReturn = true, FontSize = 16,
            TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalAlignment = HorizontalAlignment.Left,
        };
        stack.Children.Add(names);
        var noRepeat = new CheckBox { Content = T("norepeat"), IsChecked = _noRepeat, FontSize = 16, Margin = new Thickness(0, 10, 0, 0) };
        stack.Children.Add(noRepeat);

        var shown = new TextBlock { FontSize = 54, FontWeight = FontWeights.Bold, Foreground = Theme.Accent, HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 6) };
        var groups = new StackPanel();
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        var pick = Primary(T("pick"), () =>
        {
            var all = Names(names.Text);
            groups.Children.Clear();
            if (all.Count == 0) { shown.Text = ""; return; }
            _noRepeat = noRepeat.IsChecked == true;
            var pool = _noRepeat ? all.Where(n => !Picked.Contains(n)).ToList() : all;
            // Everyone had a turn: the round starts over.
            if (pool.Count == 0) { Picked.Clear(); pool = all; }
            var name = pool[Random.Shared.Next(pool.Count)];
            if (_noRepeat) Picked.Add(name);
            shown.Text = name;
        }, 160);
        pick.FontSize = 18;
        row.Children.Add(pick);

        row.Children.Add(new TextBlock { Text = T("size"), Foreground = Ink, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24, 0, 8, 0) });
        var size = Combo(Enumerable.Range(2, 9).Select(n => n.ToString()), 1, 80);
        row.Children.Add(size);
        row.Children.Add(Btn(T("groups"), () =>
        {
            var all = Names(names.Text);
            shown.Text = "";
            groups.Children.Clear();
            var n = 0;
            foreach (var g in Groups(all, size.SelectedIndex + 2))
                groups.Children.Add(new TextBlock
                {
                    Text = $"{T("group")} {++n}:  {string.Join(", ", g)}", FontSize = 18, Foreground = Ink,
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4),
                });
        }, 180));
        stack.Children.Add(row);
        stack.Children.Add(shown);
        stack.Children.Add(groups);

        win.Content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        win.Closed += (_, _) =>
        {
            _noRepeat = noRepeat.IsChecked == true;
            if (names.Text == Svc.Settings.StudentNames) return;
            Svc.Settings.StudentNames = names.Text;
            Svc.Settings.Save();
        };
        win.ShowDialog();
    }

    static List<string> Names(string text) =>
        text.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).Distinct().ToList();

    /// <summary>
    /// Shuffled names dealt into as many groups as the size gives, so the groups differ by at
    /// most one name instead of leaving one short group at the end.
    /// </summary>
    static List<List<string>> Groups(List<string> names, int size)
    {
        var order = names.ToArray();
        Random.Shared.Shuffle(order);
        var groups = Enumerable.Range(0, (order.Length + size - 1) / size).Select(_ => new List<string>()).ToList();
        for (int i = 0; i < order.Length; i++) groups[i % groups.Count].Add(order[i]);
        return groups;
    }
}
