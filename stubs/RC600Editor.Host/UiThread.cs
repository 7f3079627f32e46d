// Stand-in for the platform MAUI runs on: the one UI thread with its work queue, the dispatcher and its timers.
using Microsoft.Maui.Dispatching;

namespace RC600Editor.Host;

/// <summary>The host's UI thread: runs queued work one item at a time and is the SynchronizationContext of that thread.</summary>
public sealed class UiThread : SynchronizationContext
{
    [ThreadStatic] static UiThread? current;
    readonly Queue<(Action Work, bool Counts)> queue = new();
    readonly Thread thread;
    bool stopped, busy;
    long lastWork = Environment.TickCount64;
    int asyncOps, pendingDelays;

    public UiThread(Action<Exception> onError)
    {
        OnError = onError;
        Dispatcher = new HostDispatcher(this);
        thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
        thread.Start();
    }

    public static UiThread? Current => current;
    public Action<Exception> OnError { get; }
    public IDispatcher Dispatcher { get; }
    public bool IsCurrent => Thread.CurrentThread == thread;

    /// <summary>Queues work; work that doesn't count (repeating timer ticks) doesn't keep the queue from being idle.</summary>
    public bool Enqueue(Action work, bool counts = true)
    {
        lock (queue)
        {
            if (stopped) return false;
            queue.Enqueue((work, counts));
            Monitor.Pulse(queue);
            return true;
        }
    }

    public void EnqueueAfter(TimeSpan delay, Action work, bool counts)
    {
        if (counts) Interlocked.Increment(ref pendingDelays);
        Task.Delay(delay < TimeSpan.Zero ? TimeSpan.Zero : delay).ContinueWith(_ =>
        {
            Enqueue(work, counts);
            if (counts) Interlocked.Decrement(ref pendingDelays);
        }, TaskScheduler.Default);
    }

    /// <summary>Runs work on the UI thread and waits for it (bounded, so a blocked UI thread is reported, not hung on).</summary>
    public T Invoke<T>(Func<T> work, TimeSpan timeout)
    {
        if (IsCurrent) return work();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!Enqueue(() => { try { done.SetResult(work()); } catch (Exception e) { done.SetException(e); } }))
            throw new ObjectDisposedException("The UI thread has stopped.");
        if (!done.Task.Wait(timeout)) throw new TimeoutException($"The UI thread did not answer within {timeout.TotalSeconds:0}s.");
        return done.Task.GetAwaiter().GetResult();
    }

    /// <summary>Milliseconds since the last work that counts ran; 0 while such work runs or waits in the queue.</summary>
    public long QuietMs
    {
        get { lock (queue) return busy || queue.Any(q => q.Counts) ? 0 : Environment.TickCount64 - lastWork; }
    }

    /// <summary>Delayed work and one-shot timers due within a few seconds.</summary>
    public int PendingDelays => Volatile.Read(ref pendingDelays);

    /// <summary>Async void methods (event handlers, commands) started on this thread and not finished.</summary>
    public int AsyncOps => Volatile.Read(ref asyncOps);

    public void Stop()
    {
        lock (queue) { stopped = true; queue.Clear(); Monitor.Pulse(queue); }
        if (!IsCurrent) thread.Join(TimeSpan.FromSeconds(5));
    }

    void Loop()
    {
        current = this;
        SetSynchronizationContext(this);
        while (true)
        {
            (Action Work, bool Counts) item;
            lock (queue)
            {
                while (queue.Count == 0 && !stopped) Monitor.Wait(queue);
                if (stopped) return;
                item = queue.Dequeue();
                busy = true;
            }
            try { item.Work(); }
            catch (Exception e) { OnError(e); }
            finally
            {
                lock (queue)
                {
                    busy = false;
                    if (item.Counts) lastWork = Environment.TickCount64;
                }
            }
        }
    }

    public override void Post(SendOrPostCallback d, object? state) => Enqueue(() => d(state));
    public override void Send(SendOrPostCallback d, object? state) => Invoke(() => { d(state); return 0; }, Timeout.InfiniteTimeSpan);
    public override void OperationStarted() => Interlocked.Increment(ref asyncOps);
    public override void OperationCompleted() => Interlocked.Decrement(ref asyncOps);
    public override SynchronizationContext CreateCopy() => this;
}

/// <summary>Gives MAUI the dispatcher of the host's UI thread when asked on that thread.</summary>
sealed class HostDispatcherProvider : IDispatcherProvider
{
    public static readonly HostDispatcherProvider Instance = new();
    public IDispatcher? GetForCurrentThread() => UiThread.Current?.Dispatcher;
}

sealed class HostDispatcher(UiThread ui) : IDispatcher
{
    public bool IsDispatchRequired => !ui.IsCurrent;
    public bool Dispatch(Action action) => ui.Enqueue(action);
    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        ui.EnqueueAfter(delay, action, counts: delay <= TimeSpan.FromSeconds(10));
        return true;
    }
    public IDispatcherTimer CreateTimer() => new HostTimer(ui);
}

/// <summary>A dispatcher timer whose ticks run on the UI thread.</summary>
sealed class HostTimer(UiThread ui) : IDispatcherTimer
{
    int generation;
    public TimeSpan Interval { get; set; }
    public bool IsRepeating { get; set; } = true;
    public bool IsRunning { get; private set; }
    public event EventHandler? Tick;

    public void Start()
    {
        if (IsRunning) return;
        IsRunning = true;
        Schedule(++generation);
    }

    public void Stop()
    {
        IsRunning = false;
        generation++;
    }

    void Schedule(int gen) => ui.EnqueueAfter(Interval > TimeSpan.Zero ? Interval : TimeSpan.FromMilliseconds(1), () =>
    {
        if (!IsRunning || gen != generation) return;
        if (IsRepeating) Schedule(gen);
        else IsRunning = false;
        Tick?.Invoke(this, EventArgs.Empty);
    }, counts: !IsRepeating && Interval <= TimeSpan.FromSeconds(10));
}
