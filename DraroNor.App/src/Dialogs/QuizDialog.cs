/*
 * Builds a modal, scrollable window that lists each quiz question as a card showing its options,
 * with a check mark and accent colour on the option at the question's answer index. Each card has
 * a button that closes the quiz window and opens a vote dialog with that question's text and
 * options.
 */
using System.Windows;
using System.Windows.Controls;
using DraroNor.Core;
using DraroNor.Core.Ai;

namespace DraroNor.App.Dialogs;

/// <summary>Shows a generated quiz; each question can become a vote.</summary>
public static class QuizDialog
{
    public static void Show(Window owner, Quiz quiz)
    {
        var win = Dlg.Make(Loc.T("quiz"), 760, 700, owner);
        var sp = new StackPanel { Margin = new Thickness(26, 0, 26, 20) };
        sp.Children.Add(Dlg.Lbl(Loc.T("quizhint"), true));

        int n = 0;
        foreach (var q in quiz.Questions)
        {
            // n is the 1-based number shown before the text.
            n++;
            var card = new Border
            {
                Background = Theme.Tile, CornerRadius = new CornerRadius(14), Padding = new Thickness(16),
                Margin = new Thickness(0, 8, 0, 4),
            };
            var inner = new StackPanel();
            inner.Children.Add(new TextBlock
            {
                Text = $"{n}. {q.Q}", FontSize = 20, FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap, Foreground = Theme.Text,
            });
            for (int i = 0; i < q.Options.Length; i++)
            {
                // An option is marked only when its index equals q.Answer, so with three options
                // and Answer = 2 the third is checked, and an out-of-range Answer marks none.
                inner.Children.Add(new TextBlock
                {
                    Text = (i == q.Answer ? "✔  " : "     ") + q.Options[i], FontSize = 17,
                    Margin = new Thickness(8, 4, 0, 0), TextWrapping = TextWrapping.Wrap,
                    Foreground = i == q.Answer ? Theme.Accent : Theme.SubText,
                });
            }
            // One-click: open a vote with these options.
            var acts = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            // The foreach variable q is fresh in each iteration, so each button opens a vote for
            // its own question.
            acts.Children.Add(Dlg.Primary(Loc.T("asvote"), () =>
            {
                // The quiz window closes first, and the vote dialog is then owned by the original
                // owner rather than by the closed window.
                win.Close();
                Server.VoteDialog.Show(owner, q.Q, q.Options, false);
            }, 190));
            inner.Children.Add(acts);
            card.Child = inner;
            sp.Children.Add(card);
        }
        win.Content = new ScrollViewer { Content = sp, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // ShowDialog blocks until the window is closed, either by the user or by a vote button.
        win.ShowDialog();
    }
}
