/*
 * Hosts the main window. The constructor wires the tray icon's double-click to show the window,
 * registers MahApps dialogs and shell pickers as handlers for the shared ReactiveUI interactions,
 * and sizes the window from the primary screen. User actions leave the window as events for other
 * code to subscribe to: FilesDropped for drops, SettingsToBeClosed for clicks, and SelectTask for
 * toast selections. Closing only hides the window. Settings sub-flyouts open from tag-matched menu
 * items and all close together when the main flyout closes.
 */
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using MisaZa.Interactions;
using MisaZa.Services;
using MisaZa.Commands;
using System.Reflection;
using Microsoft.WindowsAPICodePack.Shell;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.Reactive.Linq;

namespace MisaZa
{
    public class SelectTaskEventArgs : EventArgs
    {
        public int TaskId { get; set; }
    }

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {

        /// <summary>
        /// These events use the base EventHandler type, so subscribers must cast the args to
        /// FilesDropEventArgs or SelectTaskEventArgs. SettingsToBeClosed passes null args.
        /// </summary>
        public event EventHandler FilesDropped;
        public event EventHandler SettingsToBeClosed;
        public event EventHandler SelectTask;

        public MainWindow()
        {
            InitializeComponent();
            SettingsMenu.SelectedItem = null;

            // The view model, set as DataContext in the XAML, takes the window's events. A click
            // leaves the settings only when it falls outside the open flyouts.
            var viewModel = (MainWindowViewModel)DataContext;
            FilesDropped += (sender, e) => viewModel.OnFilesDropped(sender, (FilesDropEventArgs)e);
            SelectTask += (sender, e) => viewModel.SelectTask(sender, (SelectTaskEventArgs)e);
            SettingsToBeClosed += (sender, e) =>
            {
                if (viewModel.OpenSettings && !flyoutsControl.IsMouseOver)
                    viewModel.SettingsExit.Execute(null);
            };



            (FindResource("MyNotifyIcon") as Hardcodet.Wpf.TaskbarNotification.TaskbarIcon).DoubleClickCommand = new RelayCommand(o =>
            {
                Show();
                Activate();

            }, obj => true);

            Title = Title + " " + Assembly.GetExecutingAssembly().GetName().Version.ToString();

            FlyOut.IsOpenChanged += FlyOut_IsOpenChanged;

            // Each handler awaits its dialog and then sets the output. ConfigureAwait(false) lets
            // the continuation run off the UI thread. CheckToProceed outputs true only for the
            // affirmative button.
            CommonInteractions.CheckToProceed.RegisterHandler(async interaction =>
            {
                var result = await this.ShowMessageAsync("Please confirm", interaction.Input, MahApps.Metro.Controls.Dialogs.MessageDialogStyle.AffirmativeAndNegative).ConfigureAwait(false);
                interaction.SetOutput(result == MessageDialogResult.Affirmative);
            });

            CommonInteractions.GetStringResponse.RegisterHandler(async interaction =>
            {
                var result = await this.ShowInputAsync("Please confirm", interaction.Input).ConfigureAwait(false);
                interaction.SetOutput(result);
            });


            CommonInteractions.SelectFolder.RegisterHandler(HandleFolderPrompt);
            CommonInteractions.SelectFiles.RegisterHandler(HandleFilesPrompt);
            CommonInteractions.SelectFile.RegisterHandler(HandleFilePrompt);

            // Only a dialog whose settings are LoginDialogSettings is hidden, and any other open
            // dialog is left alone. The interaction completes with Unit either way.
            CommonInteractions.CloseLoginDialog.RegisterHandler(async interaction =>
            {
                var dialog = await this.GetCurrentDialogAsync<BaseMetroDialog>();
                if (dialog != null && dialog.DialogSettings != null && dialog.DialogSettings is LoginDialogSettings)
                {
                    //is login dialog we need to close it
                    await this.HideMetroDialogAsync(dialog);
                }
                interaction.SetOutput(System.Reactive.Unit.Default);
            });

            // The window is sized to 70% of the primary screen, so a 1920×1080 screen gives a
            // 1344×756 window.
            Height = SystemParameters.PrimaryScreenHeight * 0.7;
            Width = SystemParameters.PrimaryScreenWidth * 0.7;
        }

        public void SelectTaskById(int id)
        {
            SelectTask?.Invoke(this, new SelectTaskEventArgs { TaskId = id });
        }

        private void FlyOut_IsOpenChanged(object sender, RoutedEventArgs e)
        {
            if (!FlyOut.IsOpen)
            {
                closeAllSettings();
            }

        }

        /// <summary>
        /// The three pickers block on ShowDialog and output null when the user cancels, so callers
        /// must treat null as no selection.
        /// </summary>
        void HandleFolderPrompt(IInteractionContext<string, string> context)
        {
            var dialog = new CommonOpenFileDialog() { IsFolderPicker = true, Title = context.Input };
            context.SetOutput(dialog.ShowDialog() == CommonFileDialogResult.Ok ? dialog.FileName : null);
        }

        void HandleFilesPrompt(IInteractionContext<string, string[]> context)
        {
            var dialog = new CommonOpenFileDialog() { Multiselect = true, Title = context.Input };
            context.SetOutput(dialog.ShowDialog() == CommonFileDialogResult.Ok ? dialog.FileNames.ToArray() : null);
        }

        /// <summary>
        /// Only the first tuple item, used as the title, is read; the second is ignored.
        /// </summary>
        void HandleFilePrompt(IInteractionContext<(string, string), string> context)
        {
            var dialog = new CommonOpenFileDialog() { Title = context.Input.Item1 };
            context.SetOutput(dialog.ShowDialog() == CommonFileDialogResult.Ok ? dialog.FileName : null);
        }

        private void MetroWindow_Drop(object sender, System.Windows.DragEventArgs e)
        {
            string[] droppedObjects = null;
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                droppedObjects = e.Data.GetData(DataFormats.FileDrop, true) as string[];
            }

            // Nothing is raised when the drop holds no file paths or an empty array.
            if (droppedObjects != null && droppedObjects.Any())
            {
                FilesDropped?.Invoke(this, new FilesDropEventArgs { Files = new List<string>(droppedObjects) });
            }
        }

        private void MetroWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling the close keeps the window object alive but hidden, so a tray
            // double-click or a toast activation can bring it back.
            this.Hide();
            e.Cancel = true;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Any left click on the window raises this event, with null args.
            SettingsToBeClosed?.Invoke(this, null);
        }

        /// <summary>
        /// Closes the settings menu and every sub-flyout. It is called when FlyOut closes, so
        /// closing the menu also closes any open sub-page.
        /// </summary>
        private void closeAllSettings()
        {
            FlyOut.IsOpen = false;
            MetaFlyout.IsOpen = false;
            FolderMonitor.IsOpen = false;
            DevOptions.IsOpen = false;
            DataSaving.IsOpen = false;
            About.IsOpen = false;
        }
        
        /// <summary>
        /// Handles PreviewMouseLeftButtonDown on each settings item. The item's Tag picks which
        /// sub-flyout opens, unknown or missing tags do nothing, and the menu flyout stays open
        /// alongside.
        /// </summary>
        private void SettingsMenu_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ListViewItem item = (sender as ListViewItem);
            if (item != null)
            {
                string tagValue = item.Tag as string;
                if (tagValue != null)
                {
                    switch (tagValue)
                    {
                        case "Meta":
                            MetaFlyout.IsOpen = true;
                        break;

                        case "FolderMonitor":
                            FolderMonitor.IsOpen = true;
                        break;

                        case "Developer":
                            DevOptions.IsOpen = true;
                        break;

                        case "DataSaving":
                            DataSaving.IsOpen = true;
                        break;

                        case "About":
                            About.IsOpen = true;
                        break;
                    }
                }
            }
        }


    }
}
