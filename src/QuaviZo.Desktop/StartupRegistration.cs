/*
 * Keeps a Startup-folder shortcut in line with the stored autostart setting for a
 * Velopack-installed client. ForInstalledClient returns an instance only when an installed
 * launcher exists. The constructor reads the setting, enabled by default except in development
 * builds, and applies it at once, so each construction creates the shortcut again or removes it.
 * SetEnabled applies the choice and then saves it. The static RemoveShortcut lets the uninstall
 * path delete the shortcut without an instance.
 */
using System.IO;
using System.Runtime.InteropServices;
using QuaviZo.Core;
using Velopack;
using Velopack.Locators;

namespace QuaviZo.Desktop;

internal sealed class StartupRegistration
{
    private readonly StateStore store;
    private readonly string launcher;

    private static string ShortcutPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Startup),
            BuildConfiguration.Current.ApplicationName + ".lnk");

    public bool Enabled { get; private set; }

    private StartupRegistration(ClientOptions options, string launcher)
    {
        store = new StateStore(options.DataDirectory);
        this.launcher = launcher;
        // A stored value wins; when there is no file or the value is null, autostart is on unless
        // this is a development build.
        Enabled = store.Read<AutostartSettings>("autostart-settings.json")?.Enabled
            ?? !BuildConfiguration.Current.IsDevelopment;
        // Shortcut creation can throw here, and the error propagates out of ForInstalledClient.
        Apply(Enabled);
    }

    public static StartupRegistration? ForInstalledClient(ClientOptions options)
    {
        var locator = VelopackLocator.Current;
        // Portable or uninstalled runs, or a missing root directory, get no autostart management.
        if (locator.IsPortable || locator.CurrentlyInstalledVersion is null
            || string.IsNullOrEmpty(locator.RootAppDir))
        {
            return null;
        }

        // The shortcut targets the launcher in the Velopack root, for example
        // RootAppDir\AppName.exe.
        var installedLauncher = Path.Combine(
            locator.RootAppDir,
            BuildConfiguration.Current.ApplicationName + ".exe");
        return File.Exists(installedLauncher)
            ? new StartupRegistration(options, installedLauncher)
            : null;
    }

    public void SetEnabled(bool enabled)
    {
        // Apply runs before Write, so if it throws, neither the stored setting nor Enabled
        // changes.
        Apply(enabled);
        store.Write("autostart-settings.json", new AutostartSettings(enabled));
        Enabled = enabled;
    }

    public static void RemoveShortcut()
    {
        if (File.Exists(ShortcutPath))
        {
            File.Delete(ShortcutPath);
        }
    }

    private void Apply(bool enabled)
    {
        if (!enabled)
        {
            RemoveShortcut();
            return;
        }

        // The shell object is reached through late binding on its ProgID; both lookups throw if it
        // is unavailable.
        var shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("Windows shortcut creation is unavailable.");
        var shell = Activator.CreateInstance(shellType)
            ?? throw new InvalidOperationException("Unable to create a Windows shell object.");
        object? shortcut = null;
        try
        {
            shortcut = shellType.InvokeMember(
                "CreateShortcut",
                System.Reflection.BindingFlags.InvokeMethod,
                binder: null,
                target: shell,
                args: [ShortcutPath])!;
            var shortcutType = shortcut.GetType();
            shortcutType.InvokeMember(
                "TargetPath",
                System.Reflection.BindingFlags.SetProperty,
                null,
                shortcut,
                [launcher]);
            // --autostart makes Program honour the stored opt-out, and the data directory is
            // quoted so paths with spaces survive.
            shortcutType.InvokeMember(
                "Arguments",
                System.Reflection.BindingFlags.SetProperty,
                null,
                shortcut,
                ["--autostart --data-dir \"" + store.DirectoryPath + "\""]);
            shortcutType.InvokeMember(
                "WorkingDirectory",
                System.Reflection.BindingFlags.SetProperty,
                null,
                shortcut,
                [Path.GetDirectoryName(launcher)!]);
            shortcutType.InvokeMember(
                "Description",
                System.Reflection.BindingFlags.SetProperty,
                null,
                shortcut,
                [BuildConfiguration.Current.ApplicationName]);
            // Nothing reaches disk until Save is called; an existing shortcut at the same path is
            // overwritten.
            shortcutType.InvokeMember(
                "Save",
                System.Reflection.BindingFlags.InvokeMethod,
                null,
                shortcut,
                null);
        }
        finally
        {
            // The COM objects are released even on failure; shortcut stays null if CreateShortcut
            // threw.
            if (shortcut is not null)
            {
                Marshal.FinalReleaseComObject(shortcut);
            }

            Marshal.FinalReleaseComObject(shell);
        }
    }
}
