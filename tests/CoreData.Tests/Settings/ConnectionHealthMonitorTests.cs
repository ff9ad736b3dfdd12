/*
 * Drives the connection health monitor's state machine with a fake verifier, subscriber and
 * activity sensor registered next to the Settings module. The monitor runs with a 50 ms check
 * interval and two retry attempts. Every state it enters is recorded by type name, and Changes
 * collapses repeats so a state re-entered by polling counts once. Tests flip ServerAnswer.Status
 * and raise sensor events, then compare the recorded states and the subscriber's notifications in
 * order.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using CoreData.Common.Services;
using CoreData.Common.Settings.ConnectionHealthMonitor;
using CoreData.Rest.Backend;
using CoreData.Tests.Common;
using DryIoc;
using Xunit;

namespace CoreData.Tests.Settings
{
    [Collection("Serial")]
    public class ConnectionHealthMonitorTests
    {
        /// <summary>
        /// Records each notification as a short string in call order. Attempting lets a test act at
        /// a chosen attempt count.
        /// </summary>
        private sealed class Subscriber : IConnectionHealthSubscriber
        {
            public readonly ConcurrentQueue<string> Heard = new ConcurrentQueue<string>();
            public void NotifyConnected(bool showNotification = true) => Heard.Enqueue("connected " + showNotification);
            public void NotifyNoConnection() => Heard.Enqueue("no connection");
            public Action<int> Attempting;
            public void NotifyReconnectionAttempt(int attemptsLeft, int total, bool showNotification = true)
            {
                Heard.Enqueue($"attempt {attemptsLeft}/{total} {showNotification}");
                // Runs after the attempt is recorded. The theory uses it to change the server's
                // answer when attemptsLeft reaches 0.
                Attempting?.Invoke(attemptsLeft);
            }
            public void NotifyConnectionLost(bool explicitConnectionCheck, bool? isConnectionLost = null, string explanation = null) => Heard.Enqueue("lost " + explicitConnectionCheck);
        }

        private readonly ServerAnswer _server = new ServerAnswer();
        private readonly Subscriber _subscriber = new Subscriber();
        private readonly ClientActivitySensor _sensor = new ClientActivitySensor();
        private readonly ConcurrentQueue<string> _states = new ConcurrentQueue<string>();

        private ConnectionHealthMonitorService Start()
        {
            // The delegate registers the three fakes as instances, so the monitor built by the
            // Settings module receives them.
            var container = TestHost.Start(new MemoryValues { ["ConnectionHealthCheckInterval"] = 50, ["MaxRetryConnectionAttempts"] = 2 }, c =>
            {
                c.UseInstance<IBackendVerifier>(_server);
                c.UseInstance<IConnectionHealthSubscriber>(_subscriber);
                c.UseInstance<IClientActivitySensor>(_sensor);
            }, new CoreData.Common.Settings.Module());
            var monitor = (ConnectionHealthMonitorService)container.Get<IConnectionHealthMonitorService>();
            // ConnectedState, for example, is recorded as Connected.
            monitor.OnEnter += (sender, state) => _states.Enqueue(state.GetType().Name.Replace("State", string.Empty));
            var start = monitor.Start();
            // Start must complete within 20 seconds and report true, or the test fails here.
            Assert.True(start.Wait(20000) && start.Result == true);
            return monitor;
        }

        /// <summary>
        /// Keeps an entry only when it differs from the one before it, so None, None, Connected,
        /// Connected becomes None, Connected.
        /// </summary>
        private string[] Changes() => _states.Where((s, i) => i == 0 || s != _states.ElementAt(i - 1)).ToArray();

        [Theory]
        [InlineData(false, "NoneConnection", "lost False")]
        [InlineData(true, "Connected", "connected True")]
        public async Task StatesGoFromNoneToConnectedToReconnectionAndBackToNoneOrToConnectedOnTheLastAttempt(bool backOnLastAttempt, string last, string lastHeard)
        {
            var monitor = Start();
            TestHost.WaitFor(() => _states.Contains("Connected"), "the connected state");

            // The server answers again just before the last attempt verifies.
            _subscriber.Attempting = left => { if (backOnLastAttempt && left == 0) _server.Status = BackendVerifyResultStatus.Authenticated; };
            // Set before RaiseFailure, so every reconnection attempt fails until Attempting
            // changes the answer.
            _server.Status = BackendVerifyResultStatus.NoConnection;
            _sensor.RaiseFailure();
            TestHost.WaitFor(() => Changes().Length >= 4, "the end of the reconnection");
            Assert.True(await monitor.Stop());

            // With two attempts the subscriber hears 2/2, then 1/2, then 0/2, and only the first
            // carries True. The run ends in NoneConnection with a lost notice, or in Connected
            // when the server answered at 0.
            Assert.Equal(new[] { "NoneConnection", "Connected", "Reconnection", last }, Changes().Take(4));
            Assert.Equal(new[] { "no connection", "connected True", "attempt 2/2 True", "attempt 1/2 False", "attempt 0/2 False", lastHeard }, _subscriber.Heard.Take(6));
        }

        [Fact]
        public async Task RefusedCredentialsAreNotRetriedUntilARequestSucceeds()
        {
            // The server refuses credentials from the very first check.
            _server.Status = BackendVerifyResultStatus.AuthenticationFailed;
            var monitor = Start();
            TestHost.WaitFor(() => _states.Count >= 4, "a few checks");
            // Four state entries but a single question: the monitor did not retry the refused
            // credentials.
            Assert.Single(_server.Asked);

            // A successful request from the sensor brings the monitor to Connected without asking
            // the verifier again, as the second Single check shows.
            _sensor.RaiseSuccess();
            TestHost.WaitFor(() => _states.Contains("Connected"), "the connected state");
            _sensor.RaiseStop();
            Assert.True(await monitor.Stop());
            Assert.Single(_server.Asked);
            Assert.Equal(new[] { "no connection", "connected True" }, _subscriber.Heard.Take(2));
        }
    }
}
