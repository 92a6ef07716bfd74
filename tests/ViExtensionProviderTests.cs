/*
 * Exercises the module's IViExtensionProvider through TestHost. Resolving the provider registers
 * its client, and disposing the container unregisters it. Contracts the instrument sends as events
 * or responses reach a subscriber as typed GHCardFailure objects until it unsubscribes. RaiseEvent
 * delivers a request to the instrument, and a null contract throws.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Brimerel.Xcalibur.Service.Contracts;
using Brimerel.Xcalibur.Service.Contracts.Constants;
using TNGVIExtDataContracts;
using Xunit;

namespace ViExtension.Tests
{
    public class ViExtensionProviderTests
    {
        [Fact]
        public void Start_RegistersTheClient_AndDisposingTheContainerUnregistersIt()
        {
            IViExtensionProvider provider;
            using (var host = new TestHost())
            {
                provider = host.Resolve<IViExtensionProvider>();
                Assert.True(provider.IsViExtensionClientRegistered);
            }

            // The provider reference outlives the using block, so its state can be checked after
            // the container is disposed.
            Assert.False(provider.IsViExtensionClientRegistered);
        }

        [Fact]
        public void IncomingEventsAndResponses_ReachSubscribersDeserialized_UntilUnsubscribed()
        {
            using (var host = new TestHost())
            {
                var provider = host.Resolve<IViExtensionProvider>();
                var received = new ConcurrentQueue<GHCardFailure>();
                provider.Subscribe<GHCardFailure>("test", (data, time) => received.Enqueue((GHCardFailure)data));

                host.Send(new GHCardFailure { Location = GHCardLocation.Bottom, ErrorID = "E7", Error = "leak" });
                // A Response carrying a RequestID reaches the plain subscriber just as an event
                // does.
                host.Send(new GHCardFailure { Location = GHCardLocation.Top, ErrorID = "E8", RequestID = Guid.NewGuid() }, ViExtExchangeType.Response);
                TestHost.WaitFor(() => received.Count == 2);
                Assert.Contains(received, f => f.Location == GHCardLocation.Bottom && f.ErrorID == "E7" && f.Error == "leak");
                Assert.Contains(received, f => f.Location == GHCardLocation.Top && f.ErrorID == "E8");

                provider.Unsubscribe<GHCardFailure>("test");
                host.Send(new GHCardFailure { ErrorID = "E9" });
                // A message that must not arrive cannot be awaited by count, so the test waits a
                // fixed 300 ms and then checks the count stayed at 2.
                Thread.Sleep(300);
                Assert.Equal(2, received.Count);
            }
        }

        [Fact]
        public void RaiseEvent_SendsToTheExtensionManager_AndRefusesANullContract()
        {
            using (var host = new TestHost())
            {
                // The instrument subscribes before the module's provider is resolved, so the
                // request already has a listener when it is sent.
                var requests = host.Receive<GHInfoRequest>();
                var provider = host.Resolve<IViExtensionProvider>();
                var recipients = new List<RecipientType> { RecipientType.GHMgr };

                // The request is addressed to GHMgr with exchange type ExMgrToViExts, yet the
                // instrument's subscription still receives it.
                provider.RaiseEvent(new GHInfoRequest { RequestID = Guid.Empty }, recipients, ViExtExchangeType.ExMgrToViExts);
                TestHost.WaitFor(() => requests.Count == 1);

                // The expected exception for a null contract is NullReferenceException.
                Assert.Throws<NullReferenceException>(() => provider.RaiseEvent<GHInfoRequest>(null, recipients, ViExtExchangeType.Event));
            }
        }
    }
}
