namespace WeldeRex.Server.Api;

public sealed partial class FilesCatalog
{
    /// <summary>
    /// The task's result when it finishes before <paramref name="deadline"/>; otherwise, or when it
    /// failed, <paramref name="fallback"/>. The task itself is left running on its own thread.
    /// </summary>
    private static async Task<T> Within<T>(Task<T> task, DateTime deadline, T fallback)
    {
        var left = deadline - DateTime.UtcNow;
        if (!task.IsCompleted && left > TimeSpan.Zero)
            await Task.WhenAny(task, Task.Delay(left)).ConfigureAwait(false);
        return task.IsCompletedSuccessfully ? task.Result : fallback;
    }
}
