/*
 * Declares a PLC's connection and run-state events with one protected virtual raiser per event. A
 * derived class signals a state by calling the raiser, which invokes the event with itself as
 * sender and does nothing when no handler is attached.
 */
namespace SolleRa.S7;

public class S7PlcEvents
{
#pragma warning disable CS0067
    public event EventHandler? OnDisconnected;
    public event EventHandler? OnConnected;
    public event EventHandler? OnStoped;
    public event EventHandler? OnRunning;
    public event EventHandler<Exception>? OnError;
    public event EventHandler? BeforeConnecting;
    public event EventHandler<bool>? AfterConnecting;
    public event EventHandler<byte>? OnStatusChanged;

    /// <summary>
    /// Overriding a raiser without calling base suppresses that event for every subscriber.
    /// </summary>
    protected virtual void OnDisconnectedHandler(EventArgs e)
    {
        OnDisconnected?.Invoke(this, e);
    }

    protected virtual void OnConnectedHandler(EventArgs e)
    {
        OnConnected?.Invoke(this, e);
    }

    protected virtual void OnStatusChangedHandler(byte newStatus)
    {
        OnStatusChanged?.Invoke(this, newStatus);
    }

    protected virtual void OnStopedHandler(EventArgs e)
    {
        OnStoped?.Invoke(this, e);
    }

    protected virtual void OnErrorHandler(Exception e)
    {
        OnError?.Invoke(this, e);
    }

    protected virtual void OnRunningHandler(EventArgs e)
    {
        OnRunning?.Invoke(this, e);
    }

    protected virtual void BeforeConnectingHandler(EventArgs e)
    {
        BeforeConnecting?.Invoke(this, e);
    }

    /// <summary>
    /// The bool argument reaches AfterConnecting handlers unchanged.
    /// </summary>
    protected virtual void AfterConnectingHandler(bool e)
    {
        AfterConnecting?.Invoke(this, e);
    }
#pragma warning restore CS0067
}
