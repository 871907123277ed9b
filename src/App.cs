/*
 * Starts the WPF app. It first hooks crash logging for exceptions from the UI dispatcher and from
 * the whole AppDomain, then registers a per-user "zerocast" URL protocol that launches this
 * executable, and finally builds and shows MainWindow with the command-line arguments. Both the
 * protocol registration and the crash log swallow their own failures, so neither can stop startup
 * or raise a second crash.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Zero.Windows;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // The handlers are attached before the window is created, so exceptions thrown while
        // MainWindow is being constructed are logged too.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) => WriteCrash(args.ExceptionObject as Exception);
        base.OnStartup(e);
        RegisterZeroCastProtocol();
        var window = new MainWindow(e.Args);
        MainWindow = window;
        window.Show();
    }

    private static void RegisterZeroCastProtocol()
    {
        try
        {
            var exePath = Assembly.GetEntryAssembly()?.Location;
            // Location can be empty or point to a missing file; in that case nothing is
            // registered.
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath)) return;
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\zerocast");
            key?.SetValue(string.Empty, "URL:Zero Cast Auth Callback");
            key?.SetValue("URL Protocol", string.Empty);
            using var command = Registry.CurrentUser.CreateSubKey(@"Software\Classes\zerocast\shell\open\command");
            // The shell replaces "%1" with the full zerocast URL. A callback therefore relaunches
            // this exe with the URL as e.Args[0], which is passed to MainWindow.
            command?.SetValue(string.Empty, $"\"{exePath}\" \"%1\"");
        }
        catch
        {
        }
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        WriteCrash(e.Exception);
    }

    private static void WriteCrash(Exception? error)
    {
        try
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Zero");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "crash.log");
            // WriteAllText overwrites the file, so only the latest crash is kept. It is prefixed
            // with an ISO 8601 UTC timestamp.
            File.WriteAllText(path, DateTime.UtcNow.ToString("O") + Environment.NewLine + error);
        }
        catch
        {
        }
    }
}
