// Stand-in for WPF's System.Windows.Threading.Dispatcher, which does not exist on Linux. Compiled into the
// tests only, never into the app: it has just what RemoteServer calls, and runs the work on the calling
// thread, one call at a time, as the UI thread would.
namespace System.Windows.Threading;

public sealed class Dispatcher
{
    private readonly object _gate = new();

    public static Dispatcher CurrentDispatcher { get; } = new();

    public TResult Invoke<TResult>(Func<TResult> callback)
    {
        lock (_gate)
            return callback();
    }
}
