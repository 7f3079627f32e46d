using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Threading;
using Microsoft.Maui.Controls;

namespace RC600_Editor.Classes
{
    /// <summary>
    /// Times are measured from construction of this instance, not from system start.
    /// </summary>
    public class HighResolutionTimer : IHighResolutionTimer, IDisposable
    {
        private readonly Stopwatch _stopwatch;
        private volatile bool _disposed = false;

        public HighResolutionTimer()
        {
            _stopwatch = Stopwatch.StartNew();
        }

        public bool IsHighResolution => Stopwatch.IsHighResolution;

        public double GetCurrentTimeMs()
        {
            return _stopwatch.Elapsed.TotalMilliseconds;
        }

        public async Task DelayAsync(double delayMs)
        {
            if (delayMs <= 0) return;

            var startTime = GetCurrentTimeMs();
            var targetTime = startTime + delayMs;

            await DelayUntilAsync(targetTime, startTime);
        }

        public async Task DelayUntilAsync(double targetTimeMs, double currentTimeMs)
        {
            // Both values must come from GetCurrentTimeMs of this instance to be comparable.
            if (targetTimeMs <= currentTimeMs) return;

            var remainingMs = targetTimeMs - currentTimeMs;

            // For delays > 15ms, use Task.Delay for most of the wait then fine-tune
            if (remainingMs > 15)
            {
                // E.g. 40ms remaining: Task.Delay waits 38ms, then the time still left is
                // measured again and finished more precisely.
                var taskDelayMs = remainingMs - 2; // Leave 2ms for precise timing
                await Task.Delay(TimeSpan.FromMilliseconds(taskDelayMs));
                remainingMs = targetTimeMs - GetCurrentTimeMs();
            }

            await PreciseDelayAsync(remainingMs);
        }

        private async Task PreciseDelayAsync(double delayMs)
        {
            if (delayMs <= 0) return;

            var startTime = GetCurrentTimeMs();
            var targetTime = startTime + delayMs;

            // Phase 1: Sleep for most of the remaining time (safe with thread Sleep)
            if (delayMs > 2)
            {
                // Sleep blocks the calling thread; with remainingMs of at most 15 here, e.g. 10ms
                // sleeps 9ms and spins the last 1ms.
                var sleepMs = (int)(delayMs - 1);
                if (sleepMs > 0)
                {
                    Thread.Sleep(sleepMs);
                }
            }

            // Phase 2: Fine-grained spin wait for the last 1ms
            while (GetCurrentTimeMs() < targetTime)
            {
                // Compares the requested delay, not the time still left, so the branch chosen
                // stays fixed for the whole loop.
                if (delayMs > 0.5)
                {
                    Thread.Yield(); // Yield to other threads during spin
                }
                else
                {
                    Thread.SpinWait(10); // Light spin for the final microseconds
                }

                // Allow other async work to proceed periodically
                if ((GetCurrentTimeMs() - startTime) % 1 < 0.1)
                {
                    await Task.Yield();
                }
            }
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            _stopwatch?.Stop();
        }

        ~HighResolutionTimer()
        {
            Dispose();
        }
    }
}
