using System.Threading;

namespace CoreData.Rest.Backend
{
    /// <summary>
    /// Signals what the client's requests show about the connection. Each event wakes one waiter.
    /// </summary>
    public class ClientActivitySensor : IClientActivitySensor
    {
        public EventWaitHandle SuccessEvent { get; } = new AutoResetEvent(false);
        public EventWaitHandle StopEvent { get; } = new AutoResetEvent(false);
        public EventWaitHandle FailEvent { get; } = new AutoResetEvent(false);
        public EventWaitHandle AuthFailEvent { get; } = new AutoResetEvent(false);

        public void RaiseSuccess() => SuccessEvent.Set();
        public void RaiseStop() => StopEvent.Set();
        public void RaiseAuthFailure() => AuthFailEvent.Set();
        public void RaiseFailure() => FailEvent.Set();
    }
}
