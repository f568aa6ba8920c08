using System.Collections.Concurrent;
using System.Reflection;
using System.Windows.Forms;

namespace TalleTec.Tests;

/// <summary>
/// Runs page code as the program's UI thread does: continuations and progress reports come back to
/// this thread, and its WinForms messages (timers) are pumped until the body ends.
/// </summary>
internal static class Ui
{
    public static void Run(Func<Task> body)
    {
        var previous = SynchronizationContext.Current;
        var context = new PostQueue();
        SynchronizationContext.SetSynchronizationContext(context);
        try
        {
            var task = body();
            while (!task.IsCompleted)
            {
                if (context.Posts.TryTake(out var post, 5)) post.Callback(post.State);
                Application.DoEvents();
            }
            task.GetAwaiter().GetResult();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner);

    private sealed class PostQueue : SynchronizationContext
    {
        public readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> Posts = new();

        public override void Post(SendOrPostCallback callback, object? state) => Posts.Add((callback, state));
    }
}
