/*
 * Starts the application: reads logging options from the command line, sends unhandled exceptions
 * from any thread and from the UI thread to the log, loads settings and the language, then shows
 * the main form and runs the message loop. Logging is set up first and shut down in the finally
 * block, so a failing startup is still recorded.
 */
using LargeFileViewer.Diagnostics;
using LargeFileViewer.Models;
using LargeFileViewer.Utils;

namespace LargeFileViewer;

static class Program
{
    /// <summary>
    /// Reentrancy flag for HandleUiThreadException: 1 while its message box is open, otherwise 0.
    /// </summary>
    private static int _handlingUiThreadException;

    [STAThread]
    static void Main(string[] args)
    {
        var debugOptions = DebugCommandLineOptions.Parse(args);
        GalvomexLog.Initialize(debugOptions.LogOptions);
        try
        {
            // Without this provider, only the built-in encodings can be created, not the legacy
            // code pages.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            GalvomexLog.Info(GalvomexLogCategory.Startup, "Application starting",
                LogField.Safe("version", typeof(Program).Assembly.GetName().Version),
                LogField.Safe("processId", Environment.ProcessId),
                LogField.Safe("os", Environment.OSVersion),
                LogField.Safe("remainingArgs", debugOptions.RemainingArgs.Length),
                LogField.PrivatePath("logPath", GalvomexLog.LogPath));

            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                if (e.ExceptionObject is Exception ex)
                {
                    GalvomexLog.CriticalException(GalvomexLogCategory.Startup, ex, "Unhandled exception",
                        LogField.Safe("isTerminating", e.IsTerminating));
                }
                else
                {
                    GalvomexLog.Critical(GalvomexLogCategory.Startup, "Non-Exception unhandled exception",
                        LogField.Safe("type", e.ExceptionObject?.GetType().FullName),
                        LogField.Safe("isTerminating", e.IsTerminating));
                }

                // A terminating exception can end the process before the finally block in Main
                // runs, so the log is shut down here.
                if (e.IsTerminating)
                    GalvomexLog.Shutdown();
            };
            // Must be set before any control is created; it sends UI-thread exceptions to the
            // ThreadException handler below.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (_, e) => HandleUiThreadException(e.Exception);

            var s = AppSettings.Load();
            Lang.Load(s.Language);
            GalvomexLog.Info(GalvomexLogCategory.Settings, "Settings loaded",
                LogField.Safe("language", s.Language));
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
            ApplicationConfiguration.Initialize();
            // Run without a form argument does not end when this form closes; the loop runs until
            // the application is told to exit.
            new MainForm(debugOptions.RemainingArgs).Show();
            Application.Run();
            GalvomexLog.Info(GalvomexLogCategory.Startup, "Application exited");
        }
        catch (Exception ex)
        {
            GalvomexLog.CriticalException(GalvomexLogCategory.Startup, ex, "Fatal startup exception");
            if (System.Diagnostics.Debugger.IsAttached)
                System.Diagnostics.Debugger.Break();
            throw;
        }
        finally
        {
            GalvomexLog.Shutdown();
        }
    }

    private static void HandleUiThreadException(Exception ex)
    {
        GalvomexLog.CriticalException(GalvomexLogCategory.UI, ex, "UI thread exception",
            LogField.Safe("isTerminating", false));

        // Every exception is logged, but only the first caller shows the message box; exceptions
        // raised while it is open, such as from messages it pumps, are only logged.
        if (Interlocked.Exchange(ref _handlingUiThreadException, 1) != 0)
            return;

        try
        {
            MessageBox.Show(
                "予期しないエラーが発生しました。\r\n診断ログを確認してください。",
                "Galvomex", MessageBoxButtons.OK, MessageBoxIcon.None);
        }
        catch (Exception notificationEx)
        {
            GalvomexLog.CriticalException(GalvomexLogCategory.UI, notificationEx, "UI thread exception notification failed");
        }
        finally
        {
            Interlocked.Exchange(ref _handlingUiThreadException, 0);
        }
    }
}
