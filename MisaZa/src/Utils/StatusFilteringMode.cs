/*
 * The task states the status filter offers; StatusFilter holds the condition of each.
 */
namespace MisaZa.Utils
{
    public enum StatusFilteringMode
    {
        All,
        InProgress,
        Finished,
        Completed,
        Saved,
        FatalError,
        Error,
        Canceled
    }
}
