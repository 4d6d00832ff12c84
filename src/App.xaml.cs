/*
 * Chooses between the setup window and headless modes from the command line, and ends the process
 * with a status code in every mode except the window. OnStartup first checks for a hidden
 * argument-test switch, then hands the arguments to SetupCommandLine.Parse and branches on the
 * resulting command. Only the Gui command reaches the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace TissueCultureProSetup;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        // The argument test strips this switch and exits 0 only when the remaining arguments parse
        // as a silent install, so the silent switches can be checked without installing anything.
        if (e.Args.Any(arg => string.Equals(arg, "--setup-silent-argument-self-check", StringComparison.OrdinalIgnoreCase)))
        {
            var remainingArguments = e.Args
                .Where(arg => !string.Equals(arg, "--setup-silent-argument-self-check", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            Terminate(SetupCommandLine.Parse(remainingArguments) == SetupCommand.SilentInstallOrUpdate ? 0 : 1);
            return;
        }

        var command = SetupCommandLine.Parse(e.Args);
        if (command == SetupCommand.SelfCheck)
        {
            Terminate(SetupBackend.HasBundledPayload() ? 0 : 1);
            return;
        }

        // Exit code 2 marks unrecognized arguments, which keeps it apart from 1 for a failed check
        // or run.
        if (command == SetupCommand.Invalid)
        {
            Terminate(2);
            return;
        }

        if (command == SetupCommand.SilentInstallOrUpdate)
        {
            try
            {
                // Any exception from detection or the backend run becomes exit code 1, and its
                // message is not reported.
                var backend = new SetupBackend(SetupContext.Detect(), false);
                await backend.RunInstallOrUpdateAsync();
                Terminate(0);
            }
            catch
            {
                Terminate(1);
            }

            return;
        }

        base.OnStartup(e);
        var window = new MainWindow();
        window.Show();
    }

    private void Terminate(int exitCode)
    {
        // Shutdown records the code with WPF, and Environment.Exit then ends the process at once
        // with the same code.
        Shutdown(exitCode);
        Environment.Exit(exitCode);
    }
}

internal enum SetupCommand
{
    Gui,
    SelfCheck,
    SilentInstallOrUpdate,
    Invalid
}

internal static class SetupCommandLine
{
    /// <summary>
    /// Arguments are trimmed and blank ones dropped, so no arguments or only whitespace opens the
    /// window. The self-check switch wins over any silent switch, and one silent switch is enough
    /// even beside unknown ones: "  --Silent " plus "extra" gives SilentInstallOrUpdate.
    /// </summary>
    public static SetupCommand Parse(IEnumerable<string> args)
    {
        var normalized = args
            .Select(arg => arg.Trim())
            .Where(arg => !string.IsNullOrWhiteSpace(arg))
            .ToArray();

        if (normalized.Length == 0)
        {
            return SetupCommand.Gui;
        }

        if (normalized.Any(arg => string.Equals(arg, "--setup-self-check", StringComparison.OrdinalIgnoreCase)))
        {
            return SetupCommand.SelfCheck;
        }

        if (normalized.Any(IsSilentInstallArgument))
        {
            return SetupCommand.SilentInstallOrUpdate;
        }

        return SetupCommand.Invalid;
    }

    private static bool IsSilentInstallArgument(string arg)
    {
        // Every form ignores case except /S, which must match exactly, so "/s" alone parses as
        // Invalid.
        return string.Equals(arg, "--install-or-update", StringComparison.OrdinalIgnoreCase)
            || string.Equals(arg, "--store-silent", StringComparison.OrdinalIgnoreCase)
            || string.Equals(arg, "--silent", StringComparison.OrdinalIgnoreCase)
            || string.Equals(arg, "/silent", StringComparison.OrdinalIgnoreCase)
            || string.Equals(arg, "/quiet", StringComparison.OrdinalIgnoreCase)
            || string.Equals(arg, "/S", StringComparison.Ordinal);
    }
}
