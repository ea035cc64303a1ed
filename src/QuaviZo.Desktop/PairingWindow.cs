/*
 * Collects a pairing code and passes it to the pair callback, which returns null on success or an
 * error message to display. The submit button is disabled while pair runs. On success the dialog
 * closes; on error the message appears under the box and focus returns to it. A quit button is
 * added only when a quit callback is given.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace QuaviZo.Desktop;

/// <summary>Small native-looking dialog; this is not the full Dashboard/admin experience.</summary>
internal sealed class PairingWindow : ElnevanDialog
{
    public PairingWindow(Func<string, Task<string?>> pair, Action? quit)
        : base(UiText.Get("PairingTitle"), UiText.Get("PairingInstructions"))
    {
        var label = new TextBlock { Text = UiText.Get("PairingCode"), Style = Brand.StyleOf("Label") };
        // Typed letters are upper-cased and at most 20 characters are accepted; the text is passed
        // to pair untrimmed.
        var code = new TextBox { MaxLength = 20, CharacterCasing = CharacterCasing.Upper };
        AutomationProperties.SetName(code, UiText.Get("PairingCode"));
        var error = new TextBlock { Style = Brand.StyleOf("Error"), Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };
        var submit = new Button { Content = UiText.Get("Pair"), IsDefault = true, Margin = new Thickness(0, 20, 0, 0) };
        submit.Click += async (_, _) =>
        {
            submit.IsEnabled = false; error.Visibility = Visibility.Collapsed;
            var problem = await pair(code.Text);
            submit.IsEnabled = true;
            if (problem is null) Close();
            else { error.Text = problem; error.Visibility = Visibility.Visible; code.Focus(); }
        };
        var cancel = Action(UiText.Get("Cancel"), "GhostButton");
        cancel.IsCancel = true;
        cancel.Margin = new Thickness(0, 12, 0, 0);
        cancel.Click += (_, _) => Close();
        Body.Children.Add(label);
        Body.Children.Add(code);
        Body.Children.Add(error);
        Body.Children.Add(submit);
        Body.Children.Add(cancel);
        if (quit is not null)
        {
            var quitButton = Action(UiText.Get("QuitClient"), "DangerButton");
            quitButton.Margin = new Thickness(0, 12, 0, 0);
            quitButton.Click += (_, _) => quit();
            Body.Children.Add(quitButton);
        }
        // The code box takes focus as soon as the dialog loads, so the user can type straight
        // away.
        Loaded += (_, _) => code.Focus();
    }
}
