using System.Runtime.CompilerServices;

namespace ChipViewer.Tests;

internal static class TestHostSetup
{
    /// <summary>
    /// Test classes run in parallel, and at start the code under test holds every pool thread for a few
    /// hundred ms (camera loops, blocking waits). BrDcModbusService gives a reply 500 ms on a timer, and
    /// timers run ahead of queued work, so a reply that waits for the pool to grow was taken for a timeout.
    /// </summary>
    [ModuleInitializer]
    internal static void MakePoolThreadsUpFront() => ThreadPool.SetMinThreads(16, 16);
}
