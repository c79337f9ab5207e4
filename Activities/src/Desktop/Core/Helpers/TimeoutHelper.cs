using System;
using System.Threading.Tasks;

namespace Activities.Desktop.Core.Helpers;

public static class TimeoutHelper
{
    /// <summary>
    /// Calls the action until the condition holds for its result or the timeout passes, and
    /// gives whether it held with the last result. The action runs at least once.
    /// </summary>
    public static async Task<(bool, T)> DoWithTimeoutAsync<T>(Func<Task<T>> action, Func<T, bool> condition, TimeSpan timeout)
    {
        var endTime = DateTime.UtcNow + timeout;
        while (true)
        {
            var result = await action().ConfigureAwait(false);
            if (condition(result))
            {
                return (true, result);
            }
            if (DateTime.UtcNow >= endTime)
            {
                return (false, result);
            }
            await Task.Delay(100).ConfigureAwait(false);
        }
    }
}
