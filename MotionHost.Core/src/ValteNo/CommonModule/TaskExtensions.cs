/*
 * Lets a task run unawaited, and logs its exception through Serilog only if it faults.
 */
using Serilog;

namespace ValteNo.CommonModule;

public static class TaskExtensions
{
    public static void Forget(this Task task)
    {
        task.ContinueWith(t =>
        {
            Log.Error(t.Exception, "Forgotten task faulted.");
        }, TaskContinuationOptions.OnlyOnFaulted);
    }
}
