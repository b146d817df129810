// Stand-in for the phone's main thread: one thread that runs queued work in order, with the
// dispatcher and synchronization context that MAUI and the pages' awaits post to.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace PhoneHost;

public sealed class UiLoop : SynchronizationContext, IDispatcher, IDispatcherProvider, IDisposable
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;

    public UiLoop()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "main" };
        _thread.Start();
    }

    private void Run()
    {
        SetSynchronizationContext(this);
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"error: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Runs the function on the main thread and waits for its result.
    /// </summary>
    public T Invoke<T>(Func<T> function)
    {
        if (!IsDispatchRequired) return function();
        var done = new TaskCompletionSource<T>();
        Dispatch(() =>
        {
            try { done.SetResult(function()); }
            catch (Exception ex) { done.SetException(ex); }
        });
        // A main thread that stays busy is a frozen app: that is reported rather than waited on.
        if (!done.Task.Wait(TimeSpan.FromSeconds(10))) throw new TimeoutException("The app's main thread did not answer within 10 seconds.");
        return done.Task.GetAwaiter().GetResult();
    }

    public override void Post(SendOrPostCallback d, object? state) => Dispatch(() => d(state));

    public override void Send(SendOrPostCallback d, object? state) => Invoke(() => { d(state); return true; });

    public override SynchronizationContext CreateCopy() => this;

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    /// <summary>
    /// Work that arrives after the phone is switched off is dropped.
    /// </summary>
    public bool Dispatch(Action action)
    {
        if (_queue.IsAddingCompleted) return false;
        try { _queue.Add(action); }
        catch (InvalidOperationException) { return false; }
        return true;
    }

    public void Dispose() => _queue.CompleteAdding();

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        _ = Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Timer(this);

    public IDispatcher? GetForCurrentThread() => this;

    private sealed class Timer : IDispatcherTimer
    {
        private readonly UiLoop _loop;
        private System.Threading.Timer? _timer;

        public Timer(UiLoop loop) => _loop = loop;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            _timer = new System.Threading.Timer(_ => _loop.Dispatch(() =>
            {
                if (!IsRunning) return;
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
