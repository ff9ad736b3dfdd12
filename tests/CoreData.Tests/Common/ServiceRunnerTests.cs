/*
 * Checks how a service runner starts, retries and stops the services it is given, using counting
 * probe services. Each probe decides whether a start succeeds from its 1-based attempt number, and
 * it counts its starts and stops, so the tests can assert the exact number of attempts. The
 * configuration allows two retries 10 ms apart, so a service that keeps failing is tried three
 * times per start. The tests also cover single start and stop by type, and a service whose name is
 * null.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using CoreData.Common.Config;
using CoreData.Common.Services;
using Xunit;

namespace CoreData.Tests.Common
{
    public class ServiceRunnerTests
    {
        /// <summary>
        /// Counts every start and stop the runner makes; a start succeeds or fails as the given
        /// function decides from the attempt number.
        /// </summary>
        private class Probe : BaseService
        {
            private readonly Func<int, bool> _answer;
            public int Starts, Stops;

            public Probe(string name, Func<int, bool> answer) : base(name) { _answer = answer; }

            /// <summary>
            /// Starts is incremented before the function sees it, so the function gets 1 on the
            /// first attempt, 2 on the first retry, and so on.
            /// </summary>
            protected override Task<bool> StartInternal() => Task.FromResult(_answer(++Starts));

            protected override Task<bool> StopInternal()
            {
                Stops++;
                // Stops is counted on every call, even for a service that never started; the base
                // class's own stop logic still runs.
                return base.StopInternal();
            }
        }

        private sealed class Failing : Probe
        {
            /// <summary>
            /// Throws on every attempt, so it never becomes active, and every retry the runner
            /// allows is used up.
            /// </summary>
            public Failing() : base("failing", _ => throw new IOException("cannot start")) { }
        }

        private sealed class Runner : BaseServiceRunner
        {
            public Runner(IConfiguration configuration, params IService[] services) : base(configuration, services) { }
        }

        /// <summary>
        /// Two retries after the first attempt, 10 ms apart: a failing service is tried 1 + 2 = 3
        /// times.
        /// </summary>
        private static IConfiguration Configuration() => TestHost.Start(new MemoryValues
        {
            ["MaxRetryServiceStartAttempts"] = 2,
            ["ServiceStartAttemptInterval"] = 10
        }).Get<IConfiguration>();

        [Fact]
        public async Task StartTriesEachServiceOncePlusTheRetriesAndStopStopsThemAll()
        {
            var ok = new Probe("ok", _ => true);
            var third = new Probe("third time", n => n == 3);
            var failing = new Failing();
            var runner = new Runner(Configuration(), ok, third, failing);

            // The whole start fails because one service failed, even though the other two are
            // running.
            Assert.False(await runner.Start());
            // The always-succeeding service needs one attempt. The one that succeeds on n == 3
            // uses both retries, and the failing one uses all three attempts.
            Assert.Equal(new[] { 1, 3, 3 }, new[] { ok.Starts, third.Starts, failing.Starts });
            Assert.True(ok.Active && third.Active && !failing.Active);

            // Stop succeeds and reaches every service, the failed one included, which is why each
            // count below is 1.
            Assert.True(await runner.Stop());
            Assert.Equal(new[] { 1, 1, 1 }, new[] { ok.Stops, third.Stops, failing.Stops });
            Assert.False(ok.Active || third.Active || runner.Active);
        }

        [Fact]
        public async Task SingleStartAndStopFollowTheRecordedState()
        {
            var ok = new Probe("ok", _ => true);
            var failing = new Failing();
            var runner = new Runner(Configuration(), ok, failing);
            await runner.Start();

            await runner.StartSingleService<Probe>();      // running: not started again
            await runner.StopSingleService<Failing>();     // not running: not stopped
            await runner.StartSingleService<Failing>();    // failed: tried again with all retries
            // The failing service already had three attempts from Start, and the single start adds
            // three more: 3 + 3 = 6.
            Assert.Equal(new[] { 1, 0, 6 }, new[] { ok.Starts, failing.Stops, failing.Starts });

            await runner.StopSingleService<Probe>();
            await runner.StartSingleService<Probe>();
            Assert.Equal(new[] { 1, 2 }, new[] { ok.Stops, ok.Starts });
        }

        private sealed class Unnamed : Probe
        {
            /// <summary>
            /// A null name; the test below shows that single start then records the service under
            /// its type.
            /// </summary>
            public Unnamed() : base(null, _ => true) { }
        }

        [Fact]
        public async Task AServiceWithoutANameIsStartedSinglyOnceUnderItsTypeName()
        {
            var unnamed = new Unnamed();
            var runner = new Runner(Configuration(), new Probe("ok", _ => true), unnamed);

            await runner.StartSingleService<Unnamed>();
            // Had the null name not been recorded, this second call would raise Starts to 2.
            await runner.StartSingleService<Unnamed>();    // recorded as running: not started again
            Assert.Equal(1, unnamed.Starts);
        }
    }
}
