/*
 * Builds the staff dialog. A code box checks the entry through verify, which returns null on
 * success or an error text to show. On success the entry panel gives way to action buttons, added
 * in list order. Each button closes the dialog and passes its action string to perform, but only
 * within one minute of the last successful verification.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using QuaviZo.Core;

namespace QuaviZo.Desktop;

internal sealed class StaffWindow : ElnevanDialog
{
    public StaffWindow(
        Func<string, string?> verify,
        Action<string> perform,
        bool? autostartEnabled)
        : base(UiText.Get("StaffTitle"), UiText.Get("StaffInstructions"))
    {
        var code = new PasswordBox { MaxLength = 8 };
        AutomationProperties.SetName(code, UiText.Get("Code"));
        var error = new TextBlock
        {
            Style = Brand.StyleOf("Error"),
            Margin = new Thickness(0, 10, 0, 0),
            Visibility = Visibility.Collapsed
        };
        var verifyButton = new Button
        {
            Content = UiText.Get("Verify"),
            IsDefault = true,
            Margin = new Thickness(0, 20, 0, 0)
        };
        var entry = new StackPanel();
        entry.Children.Add(new TextBlock { Text = UiText.Get("Code"), Style = Brand.StyleOf("Label") });
        entry.Children.Add(code);
        entry.Children.Add(error);
        entry.Children.Add(verifyButton);
        Body.Children.Add(entry);

        var actions = new StackPanel { Visibility = Visibility.Collapsed };
        // Starting at MinValue means no action can run before a successful verification.
        var authorizedUntil = DateTimeOffset.MinValue;
        verifyButton.Click += (_, _) =>
        {
            var verificationError = verify(code.Password);
            // The code is cleared after every attempt, whether or not it was right.
            code.Clear();
            if (verificationError is not null)
            {
                error.Text = verificationError;
                error.Visibility = Visibility.Visible;
                code.Focus();
                return;
            }

            entry.Visibility = Visibility.Collapsed;
            Subtitle.Text = UiText.Get("StaffActionsPrompt");
            actions.Visibility = Visibility.Visible;
            // For example, after a verification at 10:00:00 UTC, a click at 10:01:05 closes the
            // dialog but performs nothing.
            authorizedUntil = DateTimeOffset.UtcNow.AddMinutes(1);
        };

        // Each entry holds the string passed to perform, the UiText key of its label and its
        // style.
        var actionDefinitions = new List<(string Action, string Key, string Style)>
        {
            ("override", "UnlockTemporarily", "Button"),
            ("lock", "LockNow", "SecondaryButton"),
            ("resume", "ResumeBookings", "SecondaryButton"),
            ("update", "UpdateClient", "SecondaryButton"),
            ("pair", "PairAgain", "SecondaryButton"),
            ("language", "Language", "SecondaryButton"),
            ("notice", "MoveBookingNotice", "SecondaryButton")
        };
        // The autostart button appears only when a setting exists, and its label offers the
        // opposite of the current state.
        if (autostartEnabled is not null)
        {
            actionDefinitions.Add(("autostart", autostartEnabled.Value
                ? "DisableAutostart"
                : "EnableAutostart", "SecondaryButton"));
        }

        if (BuildConfiguration.Current.IsDevelopment)
        {
            actionDefinitions.Add(("simulate", "SimulateBookingEnding", "SecondaryButton"));
        }

        // Quit is added last, so it is always the bottom action.
        actionDefinitions.Add(("quit", "QuitClient", "DangerButton"));
        foreach (var (action, key, style) in actionDefinitions)
        {
            // The plain "Button" style maps to "PrimaryButton"; only the override action uses it.
            var button = Action(UiText.Get(key), style == "Button" ? "PrimaryButton" : style);
            button.Click += (_, _) =>
            {
                // The dialog closes first on every click, so an expired authorization just closes
                // the dialog silently.
                Close();
                if (DateTimeOffset.UtcNow < authorizedUntil)
                {
                    perform(action);
                }
            };
            actions.Children.Add(button);
        }

        Body.Children.Add(actions);
        var cancel = Action(UiText.Get("Cancel"), "GhostButton");
        // IsCancel lets Escape close the dialog.
        cancel.IsCancel = true;
        cancel.Margin = new Thickness(0, 12, 0, 0);
        cancel.Click += (_, _) => Close();
        Body.Children.Add(cancel);
        Body.Children.Add(new TextBlock
        {
            Text = $"{BuildConfiguration.Current.ApplicationName} {BuildInfo.Version}",
            Style = Brand.StyleOf("Label"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 16, 0, 0)
        });
        // The code box gets focus once the window has loaded.
        Loaded += (_, _) => code.Focus();
    }
}
