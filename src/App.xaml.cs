/*
 * Registers exception logging before startup continues: errors on the UI thread are logged and
 * marked handled, and other unhandled exceptions are only logged.
 */
using System.Windows.Threading;

namespace Launcher
{
    public partial class App : System.Windows.Application
    {
        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            System.AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            LauncherLog.Write("启动器已启动");
            base.OnStartup(e);
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            LauncherLog.Write("界面线程未处理异常", e.Exception);
            // Marking it handled keeps WPF from ending the application over this exception.
            e.Handled = true;
        }

        private void OnUnhandledException(object sender, System.UnhandledExceptionEventArgs e)
        {
            // If ExceptionObject is not an Exception, the cast gives null and only the title is
            // logged.
            LauncherLog.Write("未处理异常", e.ExceptionObject as System.Exception);
        }
    }
}
