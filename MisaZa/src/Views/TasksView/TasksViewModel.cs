/*
 * Exposes the repository's transfer tasks as a filtered list sorted by TaskId for the UI, and
 * reveals the selected task's file in Explorer. Search text, date range and tag each become a
 * stream of predicates that DynamicData reapplies to the repository's live cache whenever the
 * property changes. Status and date changes also ask the repository to reload with a matching
 * condition, so filtering happens both at the source and in memory. Dispose tears down both
 * subscriptions.
 */
using CutwiseAgentCommon.Models;
using DynamicData;
using DynamicData.Binding;
using MisaZa.Commands;
using MisaZa.Services;
using MisaZa.Utils;
using ReactiveUI.Fody.Helpers;
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Windows.Input;

using static MisaZa.Utils.StatusFilter;

namespace MisaZa.Views.TasksView
{
    public class TasksViewModel : AbstractNotifyPropertyChanged, IDisposable
    {
        private readonly IDisposable _cleanup;

        private readonly FileTaskRepositoryService _taskRepository;

        /// <summary>
        /// Filled by the Bind step in the constructor and updated only on the dispatcher thread.
        /// </summary>
        private readonly ReadOnlyObservableCollection<UploadTask> _uploadTasks;
        public ReadOnlyObservableCollection<UploadTask> UploadTasks => _uploadTasks;

        [Reactive]
        public UploadTask SelectedTask { get; set; }

        private IList _selectedTasks;

        public IList SelectedTasks
        {
            get { return _selectedTasks; }
            set
            {
                if (object.Equals(_selectedTasks, value)) return;
                _selectedTasks = value;
                OnPropertyChanged(nameof(SelectedTasks));
            }
        }

        [Reactive]
        public StatusFilteringMode StatusFilteringMode { get; set; }

        [Reactive]
        public DateFilteringRange DateFilteringRange { get; set; }

        [Reactive]
        public string SearchString { get; set; }

        [Reactive]
        public string SelectedTag { get; set; }

        [Reactive]
        public bool ShowEstimateColumn { get; set; }

        private ICommand _taskAction;

        public ICommand TaskAction
        {
            get 
            {
                return _taskAction;
            }
            set
            {
                if (object.Equals(_taskAction, value)) return;

                _taskAction = value;
                OnPropertyChanged(nameof(TaskAction));
            }
        }

        /// <summary>
        /// Empty text passes every task; otherwise the filter is a case-insensitive prefix match on
        /// OriginalFileName, e.g. "ab" matches "Abc.txt" but not "xab.txt".
        /// </summary>
        private Func<UploadTask, bool> BuildSearchFilter(string searchText)
        {
            if (string.IsNullOrEmpty(searchText))
            {
                return task => true;
            }
            else
            {
                return task => task.OriginalFileName.ToUpper().StartsWith(searchText.ToUpper());
            }
        }


        /// <summary>
        /// The mode's filter is looked up again each time a task is tested, not once when the
        /// predicate is built.
        /// </summary>
        private Func<UploadTask, bool> BuildStatusFilter(StatusFilteringMode mode)
        {
            return task => GetFilterByFilteringMode(mode).UploadTaskFunc.Invoke(task);
        }

        /// <summary>
        /// Both bounds are inclusive, so a task stamped exactly at range.To passes.
        /// </summary>
        private Func<UploadTask, bool> BuildDateFilter(DateFilteringRange range)
        {
            return task => task.NewTimeStamp >= range.From && task.NewTimeStamp <= range.To;
        }
        private Func<UploadTask, bool> BuildTagsFilter(string tag)
        {
            // An empty tag or the literal "All" turns tag filtering off; any other value needs an
            // exact, case-sensitive match on Tag.
            if (string.IsNullOrEmpty(tag) || tag == "All")
            {
                return task => true;
            }
            else
            {

                return task => task.Tag == tag;
            }
        }
        public TasksViewModel(FileTaskRepositoryService taskRepository)
        {
            _taskRepository = taskRepository;

            // WhenValueChanged also emits the current value on subscription, so each filter starts
            // from the property's initial state.
            var searchFilter = this.WhenValueChanged(t => t.SearchString)
                .Select(BuildSearchFilter);

            var datefilter = this.WhenValueChanged(t => t.DateFilteringRange)
                .Select(BuildDateFilter);

            var tagsfilter = this.WhenValueChanged(t => t.SelectedTag)
                .Select(BuildTagsFilter);

            // Only status and date changes trigger a repository reload; search text and tag filter
            // in memory only.
            var autoReloadSub = this
                .WhenAnyPropertyChanged(nameof(StatusFilteringMode), nameof(DateFilteringRange))
                .Do(vm => ReloadTaskWithCurrentFilter())
                .Subscribe();

            // Results are sorted by TaskId descending, with 25 passed to Sort as its reset
            // threshold. DisposeMany disposes items as they leave the list.
            var sub = _taskRepository.UploadTasks.Connect()
                .Filter(searchFilter)
                .Filter(datefilter)
                .Filter(tagsfilter)
                .Sort(SortExpressionComparer<UploadTask>.Descending(t => t.TaskId), SortOptimisations.ComparesImmutableValuesOnly, 25)
                .ObserveOnDispatcher()
                .Bind(out _uploadTasks)
                .DisposeMany()
                .Subscribe();

            _cleanup = new System.Reactive.Disposables.CompositeDisposable(
                    sub,
                    autoReloadSub
                );

            // The command is enabled only while a task is selected. It reveals the saved file for
            // finished downloads, else a temp file that still exists, else the original path.
            TaskAction = new RelayCommand(o =>
            {
                if (SelectedTask.Status == UploadTaskStatus.Downloaded ||
                   SelectedTask.Status == UploadTaskStatus.Done)
                {
                    ShellUtils.RevealInExplorer(SelectedTask.SaveFilePath + @"\" + SelectedTask.SaveFileName);
                    return;
                }

                if (!string.IsNullOrEmpty(SelectedTask.TempFilePath) &&
                    System.IO.File.Exists(SelectedTask.TempFilePath))
                {
                    ShellUtils.RevealInExplorer(SelectedTask.TempFilePath);
                    return;
                }

                ShellUtils.RevealInExplorer(SelectedTask.OriginalFilePath);
            }, o => this.SelectedTask != null);
        }

        private void ReloadTaskWithCurrentFilter()
        {
            // Combines the status condition and the date range into one expression with AndAlso so
            // that the repository filters at its source; both bounds are inclusive, as in memory.
            _taskRepository.FilterTasksAsync(
                StatusFilter.GetFilterByFilteringMode(StatusFilteringMode).UploadTaskCondition
                    .AndAlso(t => t.NewTimeStamp >= DateFilteringRange.From && t.NewTimeStamp <= DateFilteringRange.To)
            );
        }

        public async void LoadTasks()
        {

        }
        public void Dispose()
        {
            _cleanup.Dispose();
        }

        /// <summary>
        /// Changing the status mode to All also triggers a reload, but the lookup only searches the
        /// list already bound, so a task not yet in it stays unselected.
        /// </summary>
        public void SelectTask(int TaskId)
        {
            StatusFilteringMode = StatusFilteringMode.All;

            var tasks = _uploadTasks.Where(t => t.TaskId == TaskId).ToList();
            if (tasks.Count > 0)
            {
                SelectedTask = tasks[0];
            }
        }
    }
}
