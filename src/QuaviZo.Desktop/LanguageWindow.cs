/*
 * Shows one button per supported screen language, with the current language styled as primary,
 * plus a Cancel button. Choosing a language closes the dialog, and choose is called only when that
 * code differs from the current one, so picking the current language just closes the dialog.
 */
using QuaviZo.Core;
using System.Windows;
using System.Windows.Controls;

namespace QuaviZo.Desktop;

/// <summary>Native language selector used when no child-safe Dashboard screen should be shown.</summary>
internal sealed class LanguageWindow : ElnevanDialog
{
    public LanguageWindow(string current, Action<string> choose) : base(UiText.Get("LanguageTitle"), UiText.Get("LanguageInstructions"))
    {
        foreach (var option in ScreenLanguage.Supported)
        {
            var value = option.Code;
            var button = Action(option.Name, value == current ? "PrimaryButton" : "SecondaryButton");
            button.Click += (_, _) =>
            {
                Close();
                if (value != current)
                    choose(value);
            };
            Body.Children.Add(button);
        }

        var cancel = Action(UiText.Get("Cancel"), "GhostButton");
        cancel.IsCancel = true;
        cancel.Click += (_, _) => Close();
        Body.Children.Add(cancel);
    }
}
