using System;
using System.Threading.Tasks;

namespace Sellevan.Core.Utils;

/// <summary>
/// Runs async code from synchronous code. The task runs on the thread pool, so a caller's
/// synchronisation context cannot deadlock it; its exception is rethrown unwrapped.
/// </summary>
public static class AsyncHelper
{
    public static void RunSync(Func<Task> func)
    {
        Task.Run(func).GetAwaiter().GetResult();
    }

    public static T RunSync<T>(Func<Task<T>> func)
    {
        return Task.Run(func).GetAwaiter().GetResult();
    }
}
