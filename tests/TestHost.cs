/*
 * Builds a fixture with two providers. A ViExtensionProvider started directly plays the
 * instrument, and an Autofac container holds the module under test with this object registered as
 * its audit trail and handler registry. Tests send contracts from the instrument with Send,
 * collect what reaches the instrument with Receive, and poll for results with WaitFor. Audit
 * messages the module logs are queued in AuditTrail, and registered handlers get whatever
 * WorkflowData holds when each event fires. Dispose tears down the container before the
 * instrument.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Autofac;
using Brimerel.Xcalibur.Service.Contracts;
using Brimerel.Xcalibur.Service.Contracts.Auditing;
using Brimerel.Xcalibur.Service.Contracts.Constants;
using Brimerel.Xcalibur.Service.Contracts.Workflow;
using Brimerel.Xcalibur.Service.Module.ViExtension;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

// All providers in the process share one message bus: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ViExtension.Tests
{
    /// <summary>
    /// The module in a container built as the host builds it, and a second provider playing the instrument.
    /// </summary>
    internal sealed class TestHost : IDisposable, IAuditTrailManager, IObservableHandlerRegistry
    {
        /// <summary>
        /// A single TngAll recipient, so Send addresses every peer instead of a chosen one.
        /// </summary>
        private static readonly List<RecipientType> All = new List<RecipientType> { RecipientType.TngAll };

        public TestHost(Action<TestHost> instrumentSetup = null)
        {
            Instrument = new ViExtensionProvider(NullLoggerFactory.Instance);
            // The instrument is started and its setup callback run before the container is built,
            // so its subscriptions already exist before any module component is resolved.
            Instrument.Start();
            instrumentSetup?.Invoke(this);

            var builder = new ContainerBuilder();
            builder.RegisterInstance(NullLoggerFactory.Instance).As<Microsoft.Extensions.Logging.ILoggerFactory>();
            // ExternallyOwned stops Autofac from disposing this host when the container is
            // disposed, which would otherwise call back into this Dispose.
            builder.RegisterInstance(this).As<IAuditTrailManager>().As<IObservableHandlerRegistry>().ExternallyOwned();
            builder.RegisterModule<Brimerel.Xcalibur.Service.Module.ViExtension.Module>();
            Container = builder.Build();
        }

        public ViExtensionProvider Instrument { get; }

        public IContainer Container { get; }

        public ConcurrentQueue<string> AuditTrail { get; } = new ConcurrentQueue<string>();

        public IWorkflowControllerData WorkflowData { get; set; }

        public T Resolve<T>() => Container.Resolve<T>();

        /// <summary>
        /// The instrument sends a contract to every other peer, as an event or as a response.
        /// </summary>
        public void Send(object contract, ViExtExchangeType exchangeType = ViExtExchangeType.Event)
        {
            Instrument.RaiseEvent(contract, All, exchangeType);
        }

        /// <summary>
        /// The instrument collects the contracts of type <typeparamref name="T"/> it receives.
        /// </summary>
        public ConcurrentQueue<T> Receive<T>(Func<T, object> reply = null)
            where T : class
        {
            var received = new ConcurrentQueue<T>();
            // Each contract is queued before the reply callback runs. A non-null reply goes back
            // to every peer as a Response, so a test can script the instrument's answer to a
            // request.
            Instrument.Subscribe<T>("instrument", (data, time) =>
            {
                received.Enqueue((T)data);
                var answer = reply?.Invoke((T)data);
                if (answer != null)
                {
                    Send(answer, ViExtExchangeType.Response);
                }
            });
            return received;
        }

        /// <summary>
        /// Polls every 10 ms, and the Assert inside the loop fails the test once the limit passes.
        /// With the default 5000, a condition that never holds fails after about five seconds.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int milliseconds = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < milliseconds, "the condition was not met in time");
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Only the message is kept; comment and error are ignored.
        /// </summary>
        public void LogEventRecordAndCommit(string message, string comment, string error)
        {
            AuditTrail.Enqueue(message);
        }

        public void Register(string name, IObservable<EventArgs> events, Action<EventArgs, IWorkflowControllerData> handler)
        {
            // WorkflowData is read when each event arrives, not at registration, so a test may set
            // it after the container is built.
            events.Subscribe(args => handler(args, WorkflowData));
        }

        public void Dispose()
        {
            // The container is disposed first, so the module's client is torn down while the
            // instrument's provider still exists.
            Container.Dispose();
            Instrument.Dispose();
        }
    }
}
