namespace CoreData.Common.Services
{
    public interface IConnectionSubscriber
    {
        void NotifyConnected(bool showNotification = true);
    }

    public interface INoConnectionSubscriber
    {
        void NotifyNoConnection();
    }

    public interface IReconnectionAttemptSubscriber
    {
        void NotifyReconnectionAttempt(int attemptsLeft, int total, bool showNotification = true);
    }

    public interface IConnectionLoseSubscriber
    {
        /// <summary>
        /// explicitConnectionCheck: the loss is due to failed authentication; isConnectionLost: false
        /// keeps the client online and only reports (null counts as true); explanation: message to show.
        /// </summary>
        void NotifyConnectionLost(bool explicitConnectionCheck, bool? isConnectionLost = null, string explanation = null);
    }

    /// <summary>
    /// One subscriber that takes every connection-health event.
    /// </summary>
    public interface IConnectionHealthSubscriber : IConnectionSubscriber, INoConnectionSubscriber, IReconnectionAttemptSubscriber, IConnectionLoseSubscriber
    {
    }
}
