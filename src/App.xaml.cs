/*
 * Hooks three global unhandled-exception sources at startup and logs each exception through NLog
 * with the source name and, when it can be read, the assembly name and version. Dispatcher
 * exceptions are marked handled and unobserved task exceptions marked observed, so neither ends
 * the process. Exceptions reaching the AppDomain handler are logged only.
 */
using System;
using System.Reflection;
using System.Windows;
using NLog;

namespace ReworkPro
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            SetupExceptionHandling();
        }

        private void SetupExceptionHandling()
        {
            // Unhandled exceptions on any thread
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                LogUnhandledException((Exception)e.ExceptionObject, "AppDomain.CurrentDomain.UnhandledException");

            // Unhandled exceptions raised through the WPF Dispatcher
            DispatcherUnhandledException += (s, e) =>
            {
                LogUnhandledException(e.Exception, "Application.Current.DispatcherUnhandledException");
                e.Handled = true;
            };

            // Task exceptions that were never observed
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                LogUnhandledException(e.Exception, "TaskScheduler.UnobservedTaskException");
                e.SetObserved();
            };
        }

        private void LogUnhandledException(Exception exception, string source)
        {
            // Fallback text without assembly details, kept if reading the assembly name throws.
            string errorMessage = $"Unhandled exception ({source})";
            try
            {
                var assemblyName = Assembly.GetExecutingAssembly().GetName();
                errorMessage = $"Unhandled exception ({source}) in {assemblyName.Name} v{assemblyName.Version}";
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Exception in LogUnhandledException");
            }
            finally
            {
                // Runs in finally so the original exception is logged even when building the
                // richer message failed, and only after any such failure has been logged itself.
                Logger.Error(exception, errorMessage);
            }
        }
    }
}
