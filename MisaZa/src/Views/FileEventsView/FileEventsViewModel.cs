/*
 * Keeps a sorted, UI-bound list of file events drawn from the repository's FileEvents cache. That
 * cache is filtered on the client by search text and date range, sorted with the highest EventId
 * first and bound into FileEvents on the dispatcher. A change to the status mode or the date range
 * also asks the repository to refetch with a combined status-and-date expression. Both
 * subscriptions are held in _cleanup until Dispose.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using DynamicData.Binding;
using ReactiveUI.Fody.Helpers;
using MisaZa.Services;
using CutwiseAgentCommon.Models;
using DynamicData;
using MisaZa.Utils;

namespace MisaZa.Views.FileEventsView
{
    public class FileEventsViewModel : AbstractNotifyPropertyChanged, IDisposable
    {
        private readonly IDisposable _cleanup;

        private FileTaskRepositoryService _repository;

        private FileEvent selectedFileEvent;
        public FileEvent SelectedFileEvent
        {
            get => selectedFileEvent;
            set
            {
                // Skips the change notification when the same or an equal event is assigned again.
                if (Object.Equals(selectedFileEvent, value))
                    return;

                selectedFileEvent = value;
                OnPropertyChanged("SelectedFileEvent");
            }
        }

        public ReadOnlyObservableCollection<FileEvent> fileEvents_;
        public ReadOnlyObservableCollection<FileEvent> FileEvents => fileEvents_;

        [Reactive]
        public StatusFilteringMode StatusFilteringMode { get; set; }

        [Reactive]
        public DateFilteringRange DateFilteringRange { get; set; }

        [Reactive] public string SearchString { get; set; }

        private Func<FileEvent, bool> BuildSearchFilter(string searchText)
        {
            // Null or empty search text yields a predicate that passes every event.
            if (string.IsNullOrEmpty(searchText))
            {
                return (task) => true;
            }
            // Case-insensitive prefix match on the upload's original file name: the text "rep"
            // keeps "Report.csv" but not "myreport.csv".
            return fileEvent =>
            {
                return fileEvent.UploadTask.OriginalFileName.ToUpper().StartsWith(searchText.ToUpper());
            };
        }

        private Func<FileEvent, bool> BuildStatusFilter(StatusFilteringMode mode)
        {
            // The status filter is looked up and compiled again for each event tested.
            return fileEvent => StatusFilter.GetFilterByFilteringMode(mode).FileEventFunc.Invoke(fileEvent);
        }

        private Func<FileEvent, bool> BuildDateFilter(DateFilteringRange range)
        {
            return fileEvent =>
            {
                // Both bounds are inclusive, so an event stamped exactly at To is kept.
                return (fileEvent.TimeStamp >= range.From && fileEvent.TimeStamp <= range.To);
            };
        }

        public FileEventsViewModel(FileTaskRepositoryService repository)
        {
            _repository = repository;
            var searchFilter = this.WhenValueChanged(t => t.SearchString).Select(BuildSearchFilter);
            var dateFilter = this.WhenValueChanged(t => t.DateFilteringRange).Select(BuildDateFilter);

            // Changing either property triggers a repository refetch; the search string does not,
            // because it only narrows the cached list.
            var reloadFileEvents = this.WhenAnyPropertyChanged("StatusFilteringMode", "DateFilteringRange")
                .Do(vm => ReloadFileEventsWithCurrentFilter())
                .Subscribe();

            // Each new search or date value emits a fresh predicate that re-filters the cached
            // events, and Bind writes the results into fileEvents_ on the dispatcher thread.
            var loader = _repository
                .FileEvents
                .Connect()
                .Filter(searchFilter)
                .Filter(dateFilter)
                .Sort(SortExpressionComparer<FileEvent>.Descending(t => t.EventId))
                .ObserveOnDispatcher()
                .Bind(out fileEvents_)
                .DisposeMany()
                .Subscribe();

            _cleanup = new CompositeDisposable(
                loader, reloadFileEvents);

        }

        private Task ReloadFileEventsWithCurrentFilter()
        {
            // The query joins the current mode's FileEventCondition with the inclusive date
            // window, so the refetch keeps the same dates that the client-side filter keeps.
            return _repository.FilterFileEventsAsync(
                StatusFilter.GetFilterByFilteringMode(StatusFilteringMode).FileEventCondition
                .AndAlso(t => t.TimeStamp >= DateFilteringRange.From && t.TimeStamp <= DateFilteringRange.To)
            );
        }

        public async void LoadFileEvents()
        {

        }

        public void Dispose() => _cleanup.Dispose();

    }
}
