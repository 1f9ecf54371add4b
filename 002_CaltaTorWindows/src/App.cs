global using MainWindow = CaltaTor.Windows.Shell;
global using ShellWindow = CaltaTor.Windows.Shell;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Threading;
using CaltaTor.Core;
using CaltaTor.Windows.Platform;

namespace CaltaTor.Windows;

/// <summary>
/// The program. A normal start reads the backend from the CALTATOR_BACKEND_URL and
/// CALTATOR_BACKEND_KEY environment variables; --ui-test runs the same shell against the
/// in-process OfflineFixture and then the offline interface checks.
/// </summary>
public sealed class App : Application
{
    [STAThread]
    public static void Main(string[] args)
    {
        bool test = args.Contains("--ui-test");
        ShellServices services;
        if (test)
        {
            // Only the checks may point the media tools at a folder; a normal start runs the
            // verified bundle or the approved own build.
            // The flag without a directory is reported by the media-component check itself.
            int toolRootIndex = Array.IndexOf(args, "--media-tool-root");
            services = new(new Uri("https://offline-test.invalid/"), null, new WindowsVault(Path.Combine(AppContext.BaseDirectory, "ui-test-vault")), new OfflineFixture(), toolRootIndex >= 0 && toolRootIndex + 1 < args.Length ? args[toolRootIndex + 1] : null);
        }
        else if (Uri.TryCreate(Environment.GetEnvironmentVariable("CALTATOR_BACKEND_URL"), UriKind.Absolute, out var origin) && origin.Scheme == Uri.UriSchemeHttps)
            services = new(origin, Environment.GetEnvironmentVariable("CALTATOR_BACKEND_KEY"), new WindowsVault(), null, null);
        else
        {
            MessageBox.Show("Не задан адрес сервера. Укажите https-адрес в переменной среды CALTATOR_BACKEND_URL.", "CaltaTor", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        using (services)
        {
            // The checks start signed out, whatever an interrupted earlier run left in the test vault.
            if (test) services.Accounts.Logout();
            var app = new App { ShutdownMode = ShutdownMode.OnMainWindowClose };
            // The shell starts work (the saved last chat, the bell count) before the loop runs; its
            // continuations must come back to this thread.
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(app.Dispatcher));
            var shell = new Shell(services);
            app.MainWindow = shell;
            if (test) shell.Loaded += async (_, _) => await OfflineUiChecks.Run(shell);
            app.Run(shell);
        }
    }

    /// <summary>
    /// A message is secret when it is end-to-end encrypted: its content carries the "e2e:" prefix
    /// or the row has the is_e2e flag.
    /// </summary>
    internal static bool IsSecretMessage(JsonObject data) => Json.Text(data, "content").StartsWith("e2e:", StringComparison.Ordinal) || Json.Flag(data, "is_e2e");
}
