using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using CutwiseAgentCommon.Models;

namespace MisaZa.Utils;

public class StatusFilter: BaseFilter
{
    private static List<StatusFilter> filters_ = GetStatusFilters();

    private StatusFilteringMode mode;

    public StatusFilteringMode Mode
    {
        get => mode;
        set => mode = value;
    }
    
    public static StatusFilter GetFilterByFilteringMode(StatusFilteringMode mode)
    {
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
        
        filters.Add(new StatusFilter()
        {
            UploadTaskCondition = p => p.Status != TaskStatus.processed && p.Status != TaskStatus.fatal && p.Status != TaskStatus.canceled && p.Status != TaskStatus.saved && p.Status != TaskStatus.completed,
            FileEventCondition = p => p.PostStatus != TaskStatus.processed && p.PostStatus != TaskStatus.fatal && p.PostStatus != TaskStatus.saved && p.PostStatus != TaskStatus.completed,
            Name = "In progress",
            Mode = StatusFilteringMode.InProgress
        });
        
        filters.Add(new StatusFilter()
        {
            UploadTaskCondition = p => p.Status == TaskStatus.processed || p.Status == TaskStatus.saved || p.Status == TaskStatus.completed,
            FileEventCondition = p => p.PostStatus == TaskStatus.processed || p.PostStatus == TaskStatus.fatal || p.PostStatus == TaskStatus.saved || p.PostStatus == TaskStatus.completed,
            Name = "Processed",
            Mode = StatusFilteringMode.Finished
        });
        
        filters.Add(new StatusFilter()
        {
            UploadTaskCondition = p => p.Status == TaskStatus.processed || p.Status == TaskStatus.completed,
            FileEventCondition = p => p.PostStatus == TaskStatus.processed || p.PostStatus == TaskStatus.completed,
            Name = "Completed",
            Mode = StatusFilteringMode.Completed
        });
        
        filters.Add(new StatusFilter()
        {
            UploadTaskCondition = p => p.Status == TaskStatus.saved || p.Status == TaskStatus.completed,
            FileEventCondition = p => p.PostStatus == TaskStatus.processed || p.PostStatus == TaskStatus.completed,
            Name = "Saved",
            Mode = StatusFilteringMode.Saved
        });
        
        filters.Add(new StatusFilter()
        {
            UploadTaskCondition = p => p.Status == TaskStatus.fatal,
            FileEventCondition = p => p.PostStatus == TaskStatus.fatal,
            Name = "Fatal error",
            Mode = StatusFilteringMode.FatalError
        });
        
        filters.Add(new StatusFilter()
        {
            UploadTaskCondition = p => p.Status == TaskStatus.error,
            FileEventCondition = p => p.PostStatus == TaskStatus.error,
            Name = "Error",
            Mode = StatusFilteringMode.Error
        });
        
        filters.Add(new StatusFilter()
        {
            UploadTaskCondition = p => p.Status == TaskStatus.canceled,
            FileEventCondition = p => p.PostStatus == TaskStatus.canceled,
            Name = "Canceled",
            Mode = StatusFilteringMode.Canceled
        });

        return filters;
    }
}
