/*
 * Forwards install progress to a dispatcher's thread, passing at most one report per twelfth of a
 * second but always passing reports whose Completed has reached Total.
 */
using System.Diagnostics;
using System.Windows.Threading;

namespace Welberia.Launcher;

internal sealed class ThrottledProgress : IProgress<InstallProgress>
{
    private readonly Dispatcher dispatcher;
    private readonly Action<InstallProgress> action;
    private long _lastTimestamp;

    public ThrottledProgress(Dispatcher dispatcher, Action<InstallProgress> action)
    {
        this.dispatcher = dispatcher;
        this.action = action;
    }

    public void Report(InstallProgress progress)
    {
        long current = Stopwatch.GetTimestamp();
        // Frequency / 12 is the number of timestamp ticks in about 83 ms.
        if (current - _lastTimestamp < Stopwatch.Frequency / 12 && progress.Completed < progress.Total)
        {
            return;
        }

        _lastTimestamp = current;
        // The callback runs later at Background priority, behind input and rendering work.
        dispatcher.BeginInvoke(DispatcherPriority.Background, () => action(progress));
    }
}
