using System.Windows;
using System.Windows.Controls;
using DraroNor.Core;
using static DraroNor.App.Dialogs.Dlg;

namespace DraroNor.App.Dialogs;

/// <summary>
/// The short guide: start, board shortcuts, toolbar, page viewer. The shortcuts part lists what
/// each board button does now, so a remapped button shows its new action.
/// </summary>
public static class HelpWindow
{
    public static void Show(Window owner)
    {
        var win = Make(Loc.T("help"), 760, 700, owner);
        var sp = new StackPanel { Margin = new Thickness(26, 4, 26, 20) };
        for (int i = 1; i <= 4; i++)
        {
            sp.Children.Add(new TextBlock
            {
                Text = Loc.T($"help{i}t"), FontSize = 22, FontWeight = FontWeights.SemiBold, Foreground = Theme.Accent,
                Margin = new Thickness(0, i == 1 ? 6 : 18, 0, 0),
            });
            sp.Children.Add(Lbl(Loc.T($"help{i}b"), true, 17));
            if (i != 2) continue;
            // The buttons part: code → action, as Settings → Buttons has them.
            var grid = new Grid { Margin = new Thickness(12, 4, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            foreach (var (code, action) in Svc.Buttons.Map.OrderBy(k => k.Key))
            {
                int row = grid.RowDefinitions.Count;
                grid.RowDefinitions.Add(new RowDefinition());
                var k = new TextBlock { Text = $"{Loc.T("code")} {code}", Foreground = Theme.SubText, Margin = new Thickness(0, 3, 0, 3) };
                var v = new TextBlock { Text = ActionNames.Name(action), Foreground = Theme.Text, Margin = new Thickness(0, 3, 0, 3) };
                Grid.SetRow(k, row); Grid.SetRow(v, row); Grid.SetColumn(v, 1);
                grid.Children.Add(k);
                grid.Children.Add(v);
            }
            sp.Children.Add(grid);
        }
        var close = Primary(Loc.T("close"), () => win.Close(), 130);
        close.IsCancel = true;
        close.HorizontalAlignment = HorizontalAlignment.Right;
        close.Margin = new Thickness(0, 22, 0, 0);
        sp.Children.Add(close);

        win.Content = new ScrollViewer { Content = sp, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        win.ShowDialog();
    }
}
