/*
 * Shows a dialog with a Done button that closes it and a Reset button that calls reset but leaves
 * the dialog open, so the position can be reset repeatedly.
 */
using System.Windows;
using System.Windows.Controls;

namespace QuaviZo.Desktop;

/// <summary>Small repeatable position controls for the notice.</summary>
internal sealed class NoticePositionWindow : ElnevanDialog
{
    public NoticePositionWindow(Action reset) : base(UiText.Get("MoveNoticeTitle"), UiText.Get("MoveNoticeInstructions"))
    {
        var done = Action(UiText.Get("Done"), "PrimaryButton");
        done.IsDefault = true;
        done.Click += (_, _) => Close();
        var resetButton = Action(UiText.Get("ResetPosition"), "SecondaryButton");
        resetButton.Click += (_, _) => reset();
        Body.Children.Add(done);
        Body.Children.Add(resetButton);
    }
}
