/*
 * Hooks process-wide failure handling and the update check into application startup. Unhandled
 * exceptions from any thread are appended to a crash.log file in the current working directory.
 * Exceptions raised on the UI dispatcher are also shown in a message box and marked handled, so
 * the app keeps running. When the update check reports a newer version, the user is told, the
 * update is downloaded synchronously, and the app shuts down if the download call returns true.
 */
using System;
using System.IO;
using System.Windows;
using AutoUpdaterDotNET;

namespace Solnevex
{
        public partial class App : Application
        {
            protected override void OnStartup(StartupEventArgs e)
            {
                // Subscribed before base.OnStartup, so failures in Startup handlers and during
                // MainWindow construction are already covered.
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                DispatcherUnhandledException += App_DispatcherUnhandledException;

                AutoUpdater.CheckForUpdateEvent += AutoUpdaterOnCheckForUpdateEvent;

                // Raises Startup: Application_Startup runs the licence gate, starts the update check and opens MainWindow.
                base.OnStartup(e);
            }
            private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
            {
                var exception = e.ExceptionObject as Exception;

                // ExceptionObject need not be an Exception, so its plain ToString is the fallback.
                string message = exception?.ToString() ?? e.ExceptionObject.ToString();

                File.AppendAllText(
                    "crash.log",
                    $"[{DateTime.Now}] {message}\n\n"
                );
            }

            private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
            {
                string message = $"[{DateTime.Now}] {e.Exception}\n\n";

                System.IO.File.AppendAllText("crash.log", message);

                System.Windows.MessageBox.Show(
                    $"{e.Exception.Message}\n\n{e.Exception.InnerException}",
                    "Solnevex Crash"
                );

                // Marking the exception handled stops WPF from ending the process after the
                // message box closes.
                e.Handled = true;
            }

            private void AutoUpdaterOnCheckForUpdateEvent(UpdateInfoEventArgs args)
            {
                // A failed check and the no-update case both fall through silently.
                if (args.Error == null)
                {
                    if (args.IsUpdateAvailable)
                    {
                        AutoUpdater.ShowRemindLaterButton = false;
                        AutoUpdater.Synchronous = true;

                        System.Windows.MessageBox.Show(
                            "A new version of Solnevex is available. Solnevex will now update and restart.",
                            "Solnevex Update",
                            System.Windows.MessageBoxButton.OK);

                        if (AutoUpdater.DownloadUpdate(args))
                            Shutdown();
                    }
                }
            }
        }
}
