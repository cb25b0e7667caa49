// Test helper: runs a body on a dedicated thread that pumps its own synchronization context, as the
// host's UI thread does for the adapter.
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;

namespace SwDxfExport.Tests;

internal sealed class AdapterThread : SynchronizationContext
{
    /// <summary>
    /// Posted callbacks wait here until Run's loop executes them one by one, so every continuation
    /// posted to this context runs on the one dedicated thread.
    /// </summary>
    private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> queue = new();

    public override void Post(SendOrPostCallback d, object? state) => queue.Add((d, state));

    public static T Run<T>(Func<AdapterThread, Task<T>> body)
    {
        T result = default!;
        Exception? error = null;
        var thread = new Thread(() =>
        {
            var context = new AdapterThread();
            SetSynchronizationContext(context);
            try
            {
                var task = body(context);
                // Completing the queue when the body's task ends stops the consuming loop; this
                // continuation runs on the thread pool, so it does not wait on the loop it ends.
                task.ContinueWith(_ => context.queue.CompleteAdding(), TaskScheduler.Default);
                foreach (var (callback, state) in context.queue.GetConsumingEnumerable()) callback(state);
                // The task has finished by now, so this does not block; a fault is caught and
                // rethrown on the caller's thread with its original stack trace.
                result = task.GetAwaiter().GetResult();
            }
            catch (Exception exception) { error = exception; }
        });
        thread.Start();
        thread.Join();
        if (error is not null) ExceptionDispatchInfo.Capture(error).Throw();
        return result;
    }
}
