using System.Diagnostics;

namespace ChipViewer.Tests;

internal static class Poll
{
    /// <summary>Waits for a condition that a loop or timer of the code under test brings about; fails after 5 s.</summary>
    public static async Task Until(Func<bool> condition)
    {
        var sw = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(sw.ElapsedMilliseconds < 5000, "timed out");
            await Task.Delay(20);
        }
    }
}
