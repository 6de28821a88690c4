/*
 * Runs the handler at once when Report is called on the dispatcher's thread, and otherwise queues
 * it there at Background priority, so the handler may touch UI objects.
 */
using System.Windows.Threading;

namespace QuanoNix.Views;

/// <summary>
/// An <see cref="IProgress{T}"/> that is safe to report from any thread.
/// </summary>
internal sealed class UiProgress<T> : IProgress<T>
{
    private readonly Dispatcher _dispatcher;
    private readonly Action<T> _handler;

    public UiProgress(Dispatcher dispatcher, Action<T> handler)
    {
        _dispatcher = dispatcher;
        _handler = handler;
    }

    public void Report(T value)
    {
        if (_dispatcher.CheckAccess())
            _handler(value);
        else
            _dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => _handler(value)));
    }
}
