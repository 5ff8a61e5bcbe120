/*
 * A view model that resolves four child view models from a Unity container, exposes commands for
 * them, and sends the user's chosen files to an agent client for upload. Selected files, selected
 * folders and dropped files all pass through PreUploadFiles, which asks for confirmation on
 * multi-file batches, and then through UploadFiles, which attaches preset metadata and uploads
 * each file in turn. Status notifications from the client pass through a subject and are buffered
 * into desktop toasts. Filter values are kept in sync between child view models. All subscriptions
 * share one composite disposable, which Dispose releases along with the client event handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CutwiseAgentClient;
using CutwiseAgentCommon.Models;
using static CutwiseAgentCommon.Models.MetaDataPresets;
using DynamicData;
using DynamicData.Binding;
using MahApps.Metro.Controls.Dialogs;
using Newtonsoft.Json;
using MisaZa.Commands;
using MisaZa.Interactions;
using MisaZa.Services;
using MisaZa.Utils;
using MisaZa.Views;
using MisaZa.Views.AskMetaDialog;
using MisaZa.Views.FileEventsView;
using MisaZa.Views.LoginView;
using MisaZa.Views.SettingsView;
using MisaZa.Views.TasksView;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Unity;
using Toast = Microsoft.Toolkit.Uwp.Notifications;

namespace MisaZa
{
	/// <summary>
	/// Each property setter below compares the new value with the stored one and raises
	/// OnPropertyChanged only when they differ, so setting the same value again does not notify
	/// bindings.
	/// </summary>
	public class MainWindowViewModel : AbstractNotifyPropertyChanged, IDisposable
	{
		/// <summary>
		/// Read-only view over tags_, which the constructor fills by binding the repository's tag
		/// list on the dispatcher.
		/// </summary>
		public ReadOnlyObservableCollection<string> Tags => this.tags_;

		/// <summary>
		/// Holds every subscription created in the constructor, so that Dispose can tear them down
		/// in one call.
		/// </summary>
		readonly IDisposable _cleanup;
		readonly FileTaskRepositoryService taskRepository_;
		readonly IAgentConfig agentConfig_;
		/// <summary>
		/// Starts as "All", and that value reaches TasksViewModel.SelectedTag at construction
		/// because the tag binding uses notifyOnInitialValue.
		/// </summary>
		private String selectedTag_ = "All";
		[Reactive]
		public String SelectedTag
		{
			get { return this.selectedTag_; }
			set
			{
				// Ordinal comparison is case-sensitive, so "all" counts as a change from "All" and
				// raises a notification.
				if (string.Equals(this.selectedTag_, value, StringComparison.Ordinal))
					return;
				this.selectedTag_ = value;
				this.OnPropertyChanged("SelectedTag");
			}
		}

		private FileEventsViewModel fileEventsViewModel_;
		public FileEventsViewModel FileEventsViewModel
		{
			get
			{
				return this.fileEventsViewModel_;
			}
			set
			{
				if (object.Equals(this.fileEventsViewModel_, value))
					return;
				this.fileEventsViewModel_ = value;
				this.OnPropertyChanged("FileEventsViewModel");
			}
		}

		private TasksViewModel tasksViewModel_;
		public TasksViewModel TasksViewModel
		{
			get
			{
				return this.tasksViewModel_;
			}
			set
			{
				if (object.Equals(this.tasksViewModel_, value))
					return;
				this.tasksViewModel_ = value;
				this.OnPropertyChanged("TasksViewModel");
			}
		}

		private LoginViewModel loginViewModel_;
		public LoginViewModel LoginViewModel
		{
			get
			{
				return this.loginViewModel_;
			}
			set
			{
				if (object.Equals(this.loginViewModel_, value))
					return;
				this.loginViewModel_ = value;
				this.OnPropertyChanged("LoginViewModel");
			}
		}

		private SettingsViewModel settingsViewModel_;
		public SettingsViewModel SettingsViewModel
		{
			get
			{
				return this.settingsViewModel_;
			}
			set
			{
				if (object.Equals(this.settingsViewModel_, value))
					return;
				this.settingsViewModel_ = value;
				this.OnPropertyChanged("SettingsViewModel");
			}
		}

		/// <summary>
		/// Connected in the constructor; its two event handlers are detached again in Dispose.
		/// </summary>
		private ICutwiseAgentClient _cutwiseAgentClient;

		private ICommand cancelUploadCommand_;
		public ICommand CancelUploadCommand
		{
			get
			{
				return this.cancelUploadCommand_;
			}
			set
			{
				if (object.Equals(this.cancelUploadCommand_, value))
					return;
				this.cancelUploadCommand_ = value;
				this.OnPropertyChanged("CancelUploadCommand");
			}
		}

		private ICommand replayUploadCommand_;
		public ICommand ReplayUploadCommand
		{
			get
			{
				return this.replayUploadCommand_;
			}
			set
			{
				if (object.Equals(this.replayUploadCommand_, value))
					return;
				this.replayUploadCommand_ = value;
				this.OnPropertyChanged("ReplayUploadCommand");
			}
		}

		private ICommand openSettingsCommand_;
		public ICommand OpenSettingsCommand
		{
			get
			{
				return this.openSettingsCommand_;
			}
			set
			{
				if (object.Equals(this.openSettingsCommand_, value))
					return;
				this.openSettingsCommand_ = value;
				this.OnPropertyChanged("OpenSettingsCommand");
			}
		}

		private ICommand revealInExplorer_;
		public ICommand RevealInExplorer
		{
			get
			{
				return this.revealInExplorer_;
			}
			set
			{
				if (object.Equals(this.revealInExplorer_, value))
					return;
				this.revealInExplorer_ = value;
				this.OnPropertyChanged("RevealInExplorer");
			}
		}

		private ICommand revealSavedInExplorer_;
		public ICommand RevealSavedInExplorer
		{
			get
			{
				return this.revealSavedInExplorer_;
			}
			set
			{
				if (object.Equals(this.revealSavedInExplorer_, value))
					return;
				this.revealSavedInExplorer_ = value;
				this.OnPropertyChanged("RevealSavedInExplorer");
			}
		}

		private ICommand settingsExit_;
		public ICommand SettingsExit
		{
			get
			{
				return this.settingsExit_;
			}
			set
			{
				if (object.Equals(this.settingsExit_, value))
					return;
				this.settingsExit_ = value;
				this.OnPropertyChanged("SettingsExit");
			}
		}

		private ICommand navigateToLink_;
		public ICommand NavigateToLink
		{
			get
			{
				return this.navigateToLink_;
			}
			set
			{
				if (object.Equals(this.navigateToLink_, value))
					return;
				this.navigateToLink_ = value;
				this.OnPropertyChanged("NavigateToLink");
			}
		}

		/// <summary>
		/// Enabled only while LoginViewModel.UserInfo is non-null with Id of at least 0, which the
		/// constructor derives from WhenAnyValue.
		/// </summary>
		readonly ReactiveCommand<Unit, string[]> _selectFiles;
		public ICommand SelectFiles => _selectFiles;

		readonly ReactiveCommand<Unit, string> _selectFolder;
		public ICommand SelectFolder => _selectFolder;

		/// <summary>
		/// Set by the repository subscription to the most recently added file event.
		/// </summary>
		FileEvent lastFileEvent_;
		[Reactive]
		public FileEvent LastFileEvent
		{
			get
			{
				return this.lastFileEvent_;
			}
			set
			{
				if (object.Equals(this.lastFileEvent_, value))
					return;
				this.lastFileEvent_ = value;
				this.OnPropertyChanged("LastFileEvent");
			}
		}

		/// <summary>
		/// Toggled by OpenSettingsCommand and reset to false by OnSettingsExit.
		/// </summary>
		private bool openSettings_;
		[Reactive]
		public bool OpenSettings
		{
			get
			{
				return this.openSettings_;
			}
			set
			{
				if (this.openSettings_ == value)
					return;
				this.openSettings_ = value;
				this.OnPropertyChanged("OpenSettings");
			}
		}

		/// <summary>
		/// A field rather than a property because Bind(out tags_) needs an assignable out target.
		/// </summary>
		public ReadOnlyObservableCollection<string> tags_;

		/// <summary>
		/// Bridges the client's OnFileStatusNotify event into the Rx pipeline that builds the link
		/// toasts.
		/// </summary>
		Subject<StatusNotify> taskStatuses_ = new Subject<StatusNotify>();

		public MainWindowViewModel(IUnityContainer container, IAgentConfig agentConfig, ICutwiseAgentClient cutwiseAgentClient, FileTaskRepositoryService taskRepository)
		{
			taskRepository_ = taskRepository;
			agentConfig_ = agentConfig;

			// The child view models are assigned first because the command predicates, the
			// WhenAnyValue calls and the filter bindings further down read them straight away.
			FileEventsViewModel = container.Resolve<FileEventsViewModel>();
			TasksViewModel = container.Resolve<TasksViewModel>();
			LoginViewModel = container.Resolve<LoginViewModel>();
			SettingsViewModel = container.Resolve<SettingsViewModel>();

			// Commands
			CancelUploadCommand = new RelayCommandAsync(() => CancelUploadFiles(this.TasksViewModel.SelectedTasks.Cast<UploadTask>().ToList()), o => this.TasksViewModel.SelectedTasks != null && this.TasksViewModel.SelectedTasks.Cast<UploadTask>().ToList().Any(t => t.Status < UploadTaskStatus.Completed) || this.TasksViewModel.SelectedTask != null && this.TasksViewModel.SelectedTask.Status < UploadTaskStatus.Completed);
			// Replay is enabled only when the single SelectedTask is Cancelled or Error, yet it
			// runs over every entry in SelectedTasks, whatever their status.
			ReplayUploadCommand = new RelayCommandAsync(() => ReplayUploadFiles(this.TasksViewModel.SelectedTasks.Cast<UploadTask>().ToList()), o => this.TasksViewModel.SelectedTask != null && (this.TasksViewModel.SelectedTask.Status == UploadTaskStatus.Cancelled || this.TasksViewModel.SelectedTask.Status == UploadTaskStatus.Error));
			RevealInExplorer = new RelayCommand(o =>
			{
				// Prefers the temporary copy when it still exists on disk, and otherwise falls
				// back to the original file.
				if(System.IO.File.Exists(this.TasksViewModel.SelectedTask.TempFilePath))
					ShellUtils.RevealInExplorer(this.TasksViewModel.SelectedTask.TempFilePath);
				else
					ShellUtils.RevealInExplorer(this.TasksViewModel.SelectedTask.OriginalFilePath);
			}, o => this.TasksViewModel.SelectedTask != null);
			// SaveFilePath is made absolute first, so a relative folder resolves against the
			// current directory before SaveFileName is appended.
			RevealSavedInExplorer = new RelayCommand(o => ShellUtils.RevealInExplorer(System.IO.Path.Combine(System.IO.Path.GetFullPath(this.TasksViewModel.SelectedTask.SaveFilePath), this.TasksViewModel.SelectedTask.SaveFileName)), o => this.TasksViewModel.SelectedTask != null && !string.IsNullOrEmpty(this.TasksViewModel.SelectedTask.SaveFileName));
			OpenSettingsCommand = new RelayCommand(o => this.OpenSettings = !this.OpenSettings);
			NavigateToLink = new RelayCommand(url => ShellUtils.OpenLink((String)url));

			// Select files
			_selectFiles = ReactiveCommand.CreateFromObservable(
				() => CommonInteractions.SelectFiles.Handle("Select files for upload"),
				LoginViewModel.WhenAnyValue(vm => vm.UserInfo).Select(ui => ui != null && ui.Id >= 0));
			// An empty or null result, such as a cancelled file dialog, is filtered out; every
			// other selection goes to PreUploadFiles.
			_selectFiles
				.Where(files => files != null && files.Length != 0)
				.Subscribe(async files => await PreUploadFiles(files));

			// Select folder
			_selectFolder = ReactiveCommand.CreateFromObservable(
				() => CommonInteractions.SelectFolder.Handle("Select folder for upload"),
				LoginViewModel.WhenAnyValue(vm => vm.UserInfo).Select(ui => ui != null && ui.Id >= 0));
			// The folder is searched recursively and every file found is passed on as one batch,
			// so the user confirms once for the total count.
			_selectFolder.Where(path => !string.IsNullOrEmpty(path))
				.Select(folderPath => Directory.GetFiles(folderPath, "*.*", SearchOption.AllDirectories))
				.Subscribe(async files => await PreUploadFiles(files));

			_cutwiseAgentClient = cutwiseAgentClient;
			// The handler is attached before Connect is called, so a connection raised during that
			// call still triggers CheckLogin.
			_cutwiseAgentClient.OnConnected += cutwiseAgentClient_OnConnected;
			_cutwiseAgentClient.Connect();
			_cutwiseAgentClient.OnFileStatusNotify += taskStatuses_.OnNext;
			// Only statuses that carry a Link are kept, and they are gathered into one-second
			// buffers on the dispatcher; an empty buffer yields no groups and shows no toast. Each
			// TaskId gets a single toast titled with its first status's file path. For example,
			// three links for task 7 arriving within one second give one toast with three buttons.
			IDisposable linkToasts = taskStatuses_.ObserveOnDispatcher().Where(s => s.Link != null).Buffer(TimeSpan.FromSeconds(1)).Subscribe((IList<StatusNotify> statuses) =>
			{
				foreach (var g in statuses.GroupBy(s => s.TaskId))
				{
					var status = g.First();
					var toast = new Toast.ToastContentBuilder()
																			.AddArgument("action", "selectTask")
																			.AddArgument("taskId", status.TaskId)
																			.AddText("Link received").AddText(status.FilePath ?? "");
					foreach (var s in g)
					{
						// A null title becomes an empty caption, and each button carries its link
						// as an "href=" activation argument.
						toast.AddButton(s.Link.Title ?? "", Toast.ToastActivationType.Foreground, $"href={s.Link.Href}");
					}
					toast.Show();
				}
			});

			// With notifyOnInitialValue, each of these bindings copies the current value at once
			// and then follows later changes.
			IDisposable filterSearchToFileEvent = TasksViewModel.WhenValueChanged(vm => vm.SearchString, notifyOnInitialValue: true).BindTo(FileEventsViewModel, vm => vm.SearchString);
			IDisposable filterStatusToFileEvent = TasksViewModel.WhenValueChanged(vm => vm.StatusFilteringMode, notifyOnInitialValue: true).BindTo(FileEventsViewModel, vm => vm.StatusFilteringMode);
			IDisposable filterDateToFileEvent = TasksViewModel.WhenValueChanged(vm => vm.DateFilteringRange, notifyOnInitialValue: true).BindTo(FileEventsViewModel, vm => vm.DateFilteringRange);
			IDisposable filterTagToTasks = this.WhenValueChanged(vm => vm.SelectedTag, notifyOnInitialValue: true).BindTo(TasksViewModel, vm => vm.SelectedTag);

			// Every configuration update re-applies ShowEstimations on the dispatcher, because the
			// column flag is bound to the UI.
			IDisposable showEstimateColumn = agentConfig_.Config
				.Select(config => config.ShowEstimations)
				.ObserveOnDispatcher()
				.Subscribe(show => TasksViewModel.ShowEstimateColumn = show);

			// Only add changes are observed, and the last change in a batch wins. For AddRange,
			// the last item of the range is taken, and LastOrDefault yields null when the range is
			// empty.
			IDisposable updateLastFileEvent = taskRepository_.FileEvents.Connect()
				.WhereReasonsAre(ListChangeReason.Add, ListChangeReason.AddRange)
				.Subscribe(changes =>
				{
					var change = changes.Last();
					this.LastFileEvent = change.Reason == ListChangeReason.AddRange ? change.Range.LastOrDefault() : change.Item.Current;
				});

			// Fills tags_ from the repository's tag list, with changes marshalled onto the
			// dispatcher.
			var tagsChange = taskRepository_.Tags.Connect().ObserveOnDispatcher().Bind(out tags_).Subscribe();

			_cleanup = new CompositeDisposable(filterSearchToFileEvent, filterStatusToFileEvent, filterDateToFileEvent, filterTagToTasks, updateLastFileEvent, tagsChange, linkToasts, showEstimateColumn);

			// Always executable, because OnSettingsExit itself decides whether the panel closes.
			SettingsExit = new RelayCommandAsync(() => OnSettingsExit(), o => true);
		}

		/// <summary>
		/// Login is checked only after the client reports that it has connected.
		/// </summary>
		private void cutwiseAgentClient_OnConnected()
		{
			this._cutwiseAgentClient.CheckLogin();
		}

		/// <summary>
		/// Cancels the tasks one after another, awaiting each call before the next.
		/// </summary>
		async Task CancelUploadFiles(List<UploadTask> tasks)
		{
			foreach (var t in tasks)
				await this._cutwiseAgentClient.CancelUploadFile(t.TaskId);
		}

		async Task ReplayUploadFiles(List<UploadTask> tasks)
		{
			foreach (var t in tasks)
				await this._cutwiseAgentClient.ReplayUploadFile(t.TaskId);
		}

		/// <summary>
		/// Confirmation is asked only for more than one file, so a single file uploads at once; a
		/// null array does nothing.
		/// </summary>
		async Task PreUploadFiles(string[] files)
		{
			if (files != null && files.Length > 1) {
				var confirmAll = await CommonInteractions.CheckToProceed.Handle($"Upload {files.Length} files?");
				if (!confirmAll)
					return;
			}
			if(files != null)
			await UploadFiles(files);
		}

		/// <summary>
		/// Builds one parameter object per path with NoCopy set and DeleteAfterUpload cleared.
		/// Presets are applied only when the configuration lists at least one.
		/// </summary>
		async Task UploadFiles(string[] files)
		{
			var allParams = files.Select(path => new UploadCommandParam { FilePath = path, NoCopy = true, DeleteAfterUpload = false }).ToList();
			var config = agentConfig_.CurrentConfig;
			if (config.MetaPresets != null && config.MetaPresets.Presets != null && config.MetaPresets.Presets.Count() > 0)
			{
				// One dialog is shown for each distinct pattern that matches at least one file. A
				// file matching two patterns ends up with the metadata of the later pattern for
				// which a preset was chosen.
				if (config.AskForPreset)
				{
					var presets = config.MetaPresets.Presets;
					var filePatterns = presets.Select(p => p.Pattern).Distinct();
					// Present choise to select preset
					foreach (var p in filePatterns)
					{
						var matchedFiles = allParams.Where(file => Preset.FileNameMatchPattern(p, file.FilePath)).ToList();
						if (matchedFiles.Count() > 0)
						{
							// Ask user and take
							var customDialog = new CustomDialog() { Title = "Select preset" };

							var dataContext = new AskMetaDialogModel((instance) =>
							{
								// The dialog's completion callback hides it, which ends the
								// WaitUntilUnloadedAsync wait below.
								DialogCoordinator.Instance.HideMetroDialogAsync(this, customDialog);
							});
							dataContext.ShowDontUse = true;
							dataContext.Presets = presets.Where(pr => pr.Pattern == p).ToList();
							dataContext.Prompt = $"Select preset for {matchedFiles.Count} with pattern {p}:";

							customDialog.Content = new AskMetaDialogControl() { DataContext = dataContext };

							await DialogCoordinator.Instance.ShowMetroDialogAsync(this, customDialog);
							await customDialog.WaitUntilUnloadedAsync();
							var selected = dataContext.SelectedPreset;
							// Cancelling any one dialog aborts the whole upload, including files
							// whose presets were already chosen.
							if (!dataContext.OK)
								return;
							// With "don't use" or no selection, these files keep whatever metadata
							// an earlier pattern gave them, or none at all.
							if (!dataContext.DontUse && selected != null)
							{
								// The preset's Meta is serialized once and the same JSON string is
								// shared by all matched files.
								var json = JsonConvert.SerializeObject(selected.Meta);
								foreach (var a in matchedFiles)
								{
									a.JsonMetaData = json;
									a.SaveLink = selected.SaveLink;
									a.Tag = selected.Tag;
								}
							}
						}
					}
				}
				else
				{
					//Default presets
					var presets = config.MetaPresets.Presets.Where(p => config.DefaultPresets.Contains(p.Id)).ToList();
					// Default presets are applied in list order, so when several match a file, the
					// last matching one overwrites the others.
					foreach (var p in presets)
					{
						var matchedFiles = allParams.Where(file => p.FileNameMatchPattern(file.FilePath)).ToList();
						if(matchedFiles.Count() > 0)
						{
							string json = "";
							// The Utf8JsonWriter is disposed, and so flushed, before the stream
							// bytes are read, which is why the decoding sits outside its using
							// block. Serialize<object> writes Meta by its runtime type.
							using (var stream = new System.IO.MemoryStream())
							{
								using (var writer = new Utf8JsonWriter(stream))
								{
									System.Text.Json.JsonSerializer.Serialize<object>(writer, p.Meta);
								}
								json = Encoding.UTF8.GetString(stream.ToArray());
							}
							foreach (var a in matchedFiles)
							{
								a.JsonMetaData = json;
								a.SaveLink = p.SaveLink;
								a.Tag = p.Tag;
							}
						}
					}
				}
			}
			// Files are uploaded one by one, each awaited before the next.
			foreach (var file in allParams)
				await this._cutwiseAgentClient.UploadFile(file);
		}

		/// <summary>
		/// Releases the subscriptions and detaches both client event handlers so that the client no
		/// longer calls into this instance.
		/// </summary>
		public void Dispose()
		{
			this._cleanup.Dispose();
			_cutwiseAgentClient.OnConnected -= cutwiseAgentClient_OnConnected;
			_cutwiseAgentClient.OnFileStatusNotify -= taskStatuses_.OnNext;
		}

		/// <summary>
		/// Refuses the drop with an error dialog when no user with a non-negative Id is logged in;
		/// otherwise the dropped files take the same path as selected files.
		/// </summary>
		public async void OnFilesDropped(object sender, FilesDropEventArgs e)
		{
			if (this.LoginViewModel.UserInfo == null || this.LoginViewModel.UserInfo.Id < 0)
			{
				DialogCoordinator.Instance.ShowMessageAsync(this, "Error!", "Can't upload file no user logged in!");
				return;
			}
			if (this.LoginViewModel.UserInfo != null && e.Files != null && e.Files.Count > 0)
			{
				await this.PreUploadFiles(e.Files.ToArray());
			}
		}

		/// <summary>
		/// When the configuration has unsaved changes, asks whether to save, discard or cancel
		/// before closing the settings panel.
		/// </summary>
		public async Task OnSettingsExit()
		{
			if (this.SettingsViewModel.ConfigChanged)
			{
				var settings = new MetroDialogSettings()
				{
					AffirmativeButtonText = "Save",
					NegativeButtonText = "Don't save",
					FirstAuxiliaryButtonText = "Cancel"
				};

				var r = await DialogCoordinator.Instance.ShowMessageAsync(this, "Settings changed", "Settings has changed. Do you want to save changes?", MessageDialogStyle.AffirmativeAndNegativeAndSingleAuxiliary, settings);
				if(r == MessageDialogResult.Affirmative)
				{
					// Save runs SaveAndRestart; Don't save runs Revert. Either choice then closes
					// the panel.
					this.SettingsViewModel.SaveAndRestart.Execute(null);
				}
				if (r == MessageDialogResult.Negative)
				{
					this.SettingsViewModel.Revert.Execute(null);
				}
				// Any result other than the auxiliary Cancel button closes the settings panel.
				if (r != MessageDialogResult.FirstAuxiliary)
					OpenSettings = false;
				return;
			}

			OpenSettings = false;
		}

		/// <summary>
		/// Passes the event's TaskId on to TasksViewModel, which performs the selection.
		/// </summary>
		public void SelectTask(Object sender, SelectTaskEventArgs e)
		{
			this.TasksViewModel.SelectTask(e.TaskId);
		}
	}
}
