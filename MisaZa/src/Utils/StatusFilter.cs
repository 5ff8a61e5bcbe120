/*
 * Defines a fixed set of named status filters. Each filter pairs a StatusFilteringMode with two
 * predicates: one on an upload task's Status and one on a file event's PostStatus. A static list
 * is built once and searched by mode, while GetStatusFilters builds a fresh list on every call.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using CutwiseAgentCommon.Models;

namespace MisaZa.Utils;

public class StatusFilter: BaseFilter
{
    /// <summary>
    /// Filled once by the static initializer. Mode lookups use these shared instances, not the new
    /// ones that each GetStatusFilters call returns.
    /// </summary>
    private static List<StatusFilter> filters_ = GetStatusFilters();

    private StatusFilteringMode mode;

    public StatusFilteringMode Mode
    {
        get => mode;
        set => mode = value;
    }
    
    public static StatusFilter GetFilterByFilteringMode(StatusFilteringMode mode)
    {
        // Returns null when no filter has the mode. If several filters shared a mode, the first in
        // list order would be returned.
        return filters_.Where(f => f.Mode == mode).FirstOrDefault();
    }

    public static List<StatusFilter> GetStatusFilters()
    { 
        var filters = new List<StatusFilter>();
       
        filters.Add(new StatusFilter()
        {
            UploadTaskCondition = p => true,
            FileEventCondition = p => true,
            Name = "All",
            Mode = StatusFilteringMode.All
        });
        
        // Matches everything outside the five finished states, so ErrorWaitForRetry counts as in
        // progress. A task in that state matches both this filter and "Error".
        filters.Add(new StatusFilter()
        {
            UploadTaskCondition = p => p.Status != UploadTaskStatus.Completed && p.Status != UploadTaskStatus.Error && p.Status != UploadTaskStatus.Cancelled && p.Status != UploadTaskStatus.Downloaded && p.Status != UploadTaskStatus.Done,
            FileEventCondition = p => p.PostStatus != UploadTaskStatus.Completed && p.PostStatus != UploadTaskStatus.Error && p.PostStatus != UploadTaskStatus.Cancelled && p.PostStatus != UploadTaskStatus.Downloaded && p.PostStatus != UploadTaskStatus.Done,
            Name = "In progress",
            Mode = StatusFilteringMode.InProgress
        });
        
        // For upload tasks, Completed, Downloaded and Done count as processed, while the
        // file-event predicate also accepts Error. An upload task in Cancelled therefore matches
        // only "All" and "Canceled".
        filters.Add(new StatusFilter()
        {
            UploadTaskCondition = p => p.Status == UploadTaskStatus.Completed || p.Status == UploadTaskStatus.Downloaded || p.Status == UploadTaskStatus.Done,
            FileEventCondition = p => p.PostStatus == UploadTaskStatus.Completed || p.PostStatus == UploadTaskStatus.Error || p.PostStatus == UploadTaskStatus.Downloaded || p.PostStatus == UploadTaskStatus.Done,
            Name = "Processed",
            Mode = StatusFilteringMode.Finished
        });
        
        // The filters overlap rather than partition statuses. An item in Done matches "All",
        // "Processed", "Completed" and "Saved".
        filters.Add(new StatusFilter()
        {
            UploadTaskCondition = p => p.Status == UploadTaskStatus.Completed || p.Status == UploadTaskStatus.Done,
            FileEventCondition = p => p.PostStatus == UploadTaskStatus.Completed || p.PostStatus == UploadTaskStatus.Done,
            Name = "Completed",
            Mode = StatusFilteringMode.Completed
        });
        
        filters.Add(new StatusFilter()
        {
            UploadTaskCondition = p => p.Status == UploadTaskStatus.Downloaded || p.Status == UploadTaskStatus.Done,
            FileEventCondition = p => p.PostStatus == UploadTaskStatus.Downloaded || p.PostStatus == UploadTaskStatus.Done,
            Name = "Saved",
            Mode = StatusFilteringMode.Saved
        });
        
        // "Fatal error" is the terminal Error status, whereas the "Error" filter below covers
        // ErrorWaitForRetry.
        filters.Add(new StatusFilter()
        {
            UploadTaskCondition = p => p.Status == UploadTaskStatus.Error,
            FileEventCondition = p => p.PostStatus == UploadTaskStatus.Error,
            Name = "Fatal error",
            Mode = StatusFilteringMode.FatalError
        });
        
        filters.Add(new StatusFilter()
        {
            UploadTaskCondition = p => p.Status == UploadTaskStatus.ErrorWaitForRetry,
            FileEventCondition = p => p.PostStatus == UploadTaskStatus.ErrorWaitForRetry,
            Name = "Error",
            Mode = StatusFilteringMode.Error
        });
        
        filters.Add(new StatusFilter()
        {
            UploadTaskCondition = p => p.Status == UploadTaskStatus.Cancelled,
            FileEventCondition = p => p.PostStatus == UploadTaskStatus.Cancelled,
            Name = "Canceled",
            Mode = StatusFilteringMode.Canceled
        });

        return filters;
    }
}
