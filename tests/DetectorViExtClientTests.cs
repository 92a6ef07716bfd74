using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Brimerel.Xcalibur.Common.Models.Detectors.Events;
using Brimerel.Xcalibur.Service.Contracts.Constants;
using Brimerel.Xcalibur.Service.Module.ViExtension.Clients;
using Brimerel.Xcalibur.Service.Utilities;
using TNGVIExtDataContracts;
using Xunit;

namespace ViExtension.Tests
{
    public class DetectorViExtClientTests
    {
        [Fact]
        public void NominalFlowGradient_RaisesThePeersPoints_BeforeTheTimeoutOnly()
        {
            using (var host = new TestHost())
            {
                var requests = host.Receive<GHLCNominalFlowGradientRequest>();
                var events = new ConcurrentQueue<DetectorDataEventArgsBase>();
                host.Resolve<ISubjectWrapper<DetectorDataEventArgsBase>>().Events.Subscribe(events.Enqueue);
                var detector = host.Resolve<IDetectorDataInfo>();

                detector.RaiseNominalFlowGradientRequest(1);
                TestHost.WaitFor(() => requests.Count == 1);
                // The answer carries the request's RequestID. Its three points must come out as
                // one event with a Points.Count of 3.
                host.Send(new GHLCNominalFlowGradientResponse { RequestID = requests.Single().RequestID, Points = new List<FlowGradient> { new FlowGradient(), new FlowGradient(), new FlowGradient() } });
                TestHost.WaitFor(() => events.Count == 1);
                Assert.Equal(3, Assert.IsType<NominalFlowGradientEventArgs>(events.Single()).Points.Count);

                // The second answer comes after 1.1 s and without a RequestID, so it must raise no
                // second event.
                Thread.Sleep(1100);
                host.Send(new GHLCNominalFlowGradientResponse { Points = new List<FlowGradient> { new FlowGradient() } });
                // The 300 ms wait gives a stray event time to arrive. Without it, Assert.Single
                // could pass too early.
                Thread.Sleep(300);
                Assert.Single(events);
            }
        }

        [Fact]
        public void PeersGhCardRequests_ReachTheHostHandlers_AndTheHostAnswersReachThePeer()
        {
            using (var host = new TestHost())
            {
                var locationAnswers = host.Receive<GHCardLocationForMethodValidationResponse>();
                var currentCardAnswers = host.Receive<GHCurrentCardResponse>();
                var handed = new ConcurrentQueue<object>();
                var detector = host.Resolve<IDetectorDataInfo>();
                // The handlers receive the peer's contract object itself, so its RequestID can be
                // compared below.
                detector.SubscribeGhCardLocationForMethodValidationRequest((request, time) => handed.Enqueue(request));
                detector.SubscribeGhCurrentCardRequest((request, time) => handed.Enqueue(request));

                var locationRequestId = Guid.NewGuid();
                host.Send(new GHCardLocationForMethodValidationRequest { RequestID = locationRequestId });
                host.Send(new GHCurrentCardRequest { RequestID = Guid.NewGuid() });
                TestHost.WaitFor(() => handed.Count == 2);
                Assert.Equal(locationRequestId, handed.OfType<GHCardLocationForMethodValidationRequest>().Single().RequestID);
                Assert.Single(handed.OfType<GHCurrentCardRequest>());

                var peer = new List<RecipientType> { RecipientType.TngApplications };
                // The answer keeps the request's RequestID, which is checked on the peer's side
                // below.
                detector.RaiseGhCardLocationForMethodValidationResponse(new GHCardLocationForMethodValidationResponse { RequestID = locationRequestId }, peer);
                detector.RaiseGhCurrentCardResponse(new GHCurrentCardResponse(), peer);
                TestHost.WaitFor(() => locationAnswers.Count == 1 && currentCardAnswers.Count == 1);
                Assert.Equal(locationRequestId, locationAnswers.Single().RequestID);
            }
        }
    }
}
