/*
 * Starts the tray agent. On startup it makes the tray icon from the application resources visible
 * and subscribes to toast activations. On the UI dispatcher, an activation either opens a link or
 * brings the main window forward and selects a task. When another copy is launched, the
 * single-instance interface calls SignalExternalCommandLineArgs, which restores and activates the
 * existing main window.
 */
using Hardcodet.Wpf.TaskbarNotification;
using Microsoft.Shell;
using Microsoft.Toolkit.Uwp.Notifications;
using MisaZa.Services;
using MisaZa.Utils;
using System;
using System.Collections.Generic;
using System.Windows;
using MisaZa.Commands;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Controls;
using Forms = System.Windows.Forms;

namespace MisaZa
{
    public partial class App : Application, ISingleInstanceApp
    {
        TaskbarIcon tb;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            SetupExceptionHandling();
            // The icon is the "MyNotifyIcon" resource declared in App.xaml, and FindResource
            // throws if that key is missing.
            tb = (TaskbarIcon)FindResource("MyNotifyIcon");

            tb.Visibility = Visibility.Visible;

            ToastNotificationManagerCompat.OnActivated += toastArgs =>
            {
                ToastArguments args = ToastArguments.Parse(toastArgs.Argument);
                // The handler marshals onto the UI dispatcher because the window calls below must
                // run on the UI thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // An "href" argument takes priority over task selection. For example,
                    // action=selectTask with taskId=42 brings up the window and selects task 42,
                    // and int.Parse throws if taskId is not numeric.
                    if (args.Contains("href"))
                    {
                        ShellUtils.OpenLink(args.Get("href"));
                    }
                    else if (args.Contains("action") && args.Get("action") == "selectTask" && args.Contains("taskId"))
                    {
                        // The first open MainWindow selects the task; with none open, nothing is
                        // selected.
                        OpenWindowIfNeeded();
                        Application.Current.Windows.OfType<MainWindow>().FirstOrDefault()?.SelectTaskById(int.Parse(args.Get("taskId")));
                    }
                });


            };
        }

        private void OpenWindowIfNeeded()
        {
            if (Application.Current.Windows.Count == 0)
                return;
            //make sure it's shown
            Application.Current.Windows[0].Show();
            //make sure it's focussed
            Application.Current.Windows[0].Activate();

            // The window is returned to Normal after Show and Activate, so a minimized window
            // comes back to its restored size.
            Application.Current.Windows[0].WindowState = WindowState.Normal;
        }

        void SetupExceptionHandling()
        {
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                LogUnhandledException((Exception)e.ExceptionObject, "AppDomain.CurrentDomain.UnhandledException");

            DispatcherUnhandledException += (s, e) =>
            {
                LogUnhandledException(e.Exception, "Application.DispatcherUnhandledException");
                e.Handled = true;
            };

            TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                LogUnhandledException(e.Exception, "TaskScheduler.UnobservedTaskException");
                e.SetObserved();
            };
        }

        void LogUnhandledException(Exception exception, string source)
        {
            // The caption starts from the source label and is replaced with the assembly name and
            // version if reading them succeeds. The finally block shows the exception's message
            // whichever way that went.
            string message = $"Unhandled exception ({source})";
            try
            {
                AssemblyName assemblyName = Assembly.GetExecutingAssembly().GetName();
                message = string.Format("Unhandled exception in {0} v{1}", assemblyName.Name, assemblyName.Version);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, message);
            }
            finally
            {
                MessageBox.Show(exception.Message, message);
            }
        }

        /// <summary>
        /// This is called through ISingleInstanceApp when another copy starts. The args are
        /// ignored, and the method always returns true.
        /// </summary>
        public bool SignalExternalCommandLineArgs(IList<string> args) //new instance
        {
            // The window is un-minimized first so that Activate brings up a visible window.
            if (MainWindow.WindowState == WindowState.Minimized)
            {
                MainWindow.WindowState = WindowState.Normal;
            }

            MainWindow.Show();
            MainWindow.Activate();

            return true;
        }
    }
}
