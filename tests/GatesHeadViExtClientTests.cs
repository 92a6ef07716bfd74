using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Brimerel.Xcalibur.Common.Models;
using Brimerel.Xcalibur.Common.Models.Experiment;
using Brimerel.Xcalibur.Common.Models.GatesheadConfiguration;
using Brimerel.Xcalibur.Common.Models.GhCard;
using Brimerel.Xcalibur.Common.Models.GhCard.Events;
using Brimerel.Xcalibur.Service.Contracts.Constants;
using Brimerel.Xcalibur.Service.Contracts.Workflow;
using Brimerel.Xcalibur.Service.Module.ViExtension.Clients;
using Brimerel.Xcalibur.Service.Utilities;
using TNGVIExtDataContracts;
using Xunit;

namespace ViExtension.Tests
{
    public class GatesHeadViExtClientTests
    {
        [Fact]
        public void CardPresence_FollowsTheInfoAnswerInsertAndEject_AndQueriesReturnCopies()
        {
            // Only the top card is in the info answer, so the bottom card must read as not
            // inserted.
            var answer = new GHCardInfoResponse { CardInfo = new Dictionary<GHCardLocation, GHCardInserted> { { GHCardLocation.Top, Card(GHCardLocation.Top) } } };
            using (var host = new TestHost(h => h.Receive<GHCardInfoRequest>(request => answer)))
            {
                var events = Events(host);
                var cards = host.Resolve<IGhCardsInfo>();
                // Waiting for a MaxRecommendedUsageTimeInHours of 500 shows that the info answer
                // has been applied before the checks run.
                TestHost.WaitFor(() => cards.GetCardDetails(GhCardDetails.TopCardId).MaxRecommendedUsageTimeInHours == 500);

                var top = cards.GetCardDetails(GhCardDetails.TopCardId);
                Assert.Equal("SN-Top", top.SerialNo);
                Assert.Equal(GhCardDetails.GhCardType.Nano, top.CardType);
                Assert.Equal(12, top.NoOfInjectionsPerformed);
                Assert.Equal(0.3, top.OptimizationSettings.FlowRateForOptimizationInMicroLpm);
                Assert.Equal("Top", top.Status.Location);
                Assert.True(top.Status.IsOptimized);
                Assert.False(cards.GetCardStatus(GhCardDetails.BottomCardId).IsCardInserted);

                // Changing what the queries returned must leave the stored card untouched, nested
                // Status and OptimizationSettings included, because each query hands out copies.
                top.SerialNo = "changed";
                top.Status.IsCardInserted = false;
                top.OptimizationSettings.PercentBForOptimization = 99;
                cards.GetAllCardStatus()[GhCardDetails.TopCardId].IsCardInserted = false;
                var all = cards.GetAllCardDetails();
                Assert.Equal("SN-Top", all[GhCardDetails.TopCardId].SerialNo);
                // 20 is the card's own PercentBForOptimization, not the 99 written into the copy.
                Assert.Equal(20, all[GhCardDetails.TopCardId].OptimizationSettings.PercentBForOptimization);
                Assert.True(cards.GetAllCardStatus()[GhCardDetails.TopCardId].IsCardInserted);

                host.Send(Card(GHCardLocation.Bottom));
                TestHost.WaitFor(() => events.OfType<GhCardInsertedEventArgs>().Any(e => e.CardId == GhCardDetails.BottomCardId && e.Status.IsCardInserted));
                Assert.Equal("SN-Bottom", cards.GetCardDetails(GhCardDetails.BottomCardId).SerialNo);
                // The audit prefix is matched exactly as the client writes it, spelling and
                // spacing included.
                Assert.Contains(host.AuditTrail, m => m.StartsWith("CartInsertedResponse: loc =Bottom"));

                host.Send(new GHCardEjected { Location = GHCardLocation.Top, IsCardEjected = true });
                TestHost.WaitFor(() => events.OfType<GhCardInsertedEventArgs>().Any(e => e.CardId == GhCardDetails.TopCardId && !e.Status.IsCardInserted));
                // An ejected card loses its details and its optimized flag but keeps its Location.
                var ejected = cards.GetCardDetails(GhCardDetails.TopCardId);
                Assert.Null(ejected.SerialNo);
                Assert.False(ejected.Status.IsOptimized);
                Assert.Equal("Top", ejected.Status.Location);
                Assert.Contains(host.AuditTrail, m => m.StartsWith("CartEjectedResponse: loc =Top"));
                // The bottom card is still inserted, so this stays true after the top card is
                // ejected.
                Assert.True(cards.IsAnyCardInserted());
            }
        }

        [Fact]
        public void CardFailure_StoresTheErrorOnTheCard()
        {
            using (var host = new TestHost())
            {
                var events = Events(host);
                var cards = host.Resolve<IGhCardsInfo>();

                // A failure fills the MS error fields of that card's status. The event carries the
                // card id of the failure's location.
                host.Send(new GHCardFailure { Location = GHCardLocation.Bottom, ErrorID = "F12", Error = "emitter broken" });

                TestHost.WaitFor(() => events.OfType<GhCardFailureEventArgs>().Any());
                var status = cards.GetCardStatus(GhCardDetails.BottomCardId);
                Assert.Equal("F12", status.MsErrorId);
                Assert.Equal("emitter broken", status.MsError);
                Assert.Equal(GhCardDetails.BottomCardId, events.OfType<GhCardFailureEventArgs>().Single().CardId);
            }
        }

        [Fact]
        public void OptimizationProgress_MapsTheStates_KeepsThePreviousOne_AndStoresTheResults()
        {
            using (var host = new TestHost())
            {
                var events = Events(host);
                var cards = host.Resolve<IGhCardsInfo>();
                // In the LC mapping, OptimizationRequested and CancelRequested both read as
                // InProgress, and FailedDueToNoCustomModels reads as None.
                var lcStates = new[]
                {
                    (OptimizationState.OptimizationRequested, LcOptimizeState.InProgress), (OptimizationState.CancelRequested, LcOptimizeState.InProgress),
                    (OptimizationState.CancelledByUser, LcOptimizeState.CanceledByTheUser), (OptimizationState.FailedDueToMismatch, LcOptimizeState.FailedDueToMismatch),
                    (OptimizationState.FailedDueToNoCustomModels, LcOptimizeState.None), (OptimizationState.Completed, LcOptimizeState.Completed)
                };
                // previous starts at None and follows each expected value. Every step therefore
                // also checks that the prior state was kept, even when it repeats (InProgress,
                // then InProgress).
                var previous = LcOptimizeState.None;
                foreach (var (state, expected) in lcStates)
                {
                    host.Send(new GHLCOptimizationState { Location = GHCardLocation.Top, State = state });
                    TestHost.WaitFor(() => cards.GetCardStatus(GhCardDetails.TopCardId).LcOptimizeState == expected
                        && cards.GetCardStatus(GhCardDetails.TopCardId).PreviousLcOptimizeState == previous);
                    previous = expected;
                }

                // The MS mapping keeps the no-models failures that the LC mapping drops to None.
                var msStates = new[]
                {
                    (OptimizationState.FailedDueToNoCustomModels, MsOptimizeState.NoCustomModels), (OptimizationState.FailedDueToNoDefaultModels, MsOptimizeState.NoDefaultModels),
                    (OptimizationState.FailedDueToTimeOut, MsOptimizeState.FailedDueToTimeOut), (OptimizationState.InProgress, MsOptimizeState.InProgress)
                };
                var previousMs = MsOptimizeState.None;
                foreach (var (state, expected) in msStates)
                {
                    host.Send(new GHMSOptimizationState { Location = GHCardLocation.Bottom, State = state });
                    TestHost.WaitFor(() => cards.GetCardStatus(GhCardDetails.BottomCardId).MsOptimizeState == expected
                        && cards.GetCardStatus(GhCardDetails.BottomCardId).PreviousMsOptimizeState == previousMs);
                    previousMs = expected;
                }

                // A position result stores the MS error, the cancel flag and StateBeforeError
                // mapped to MsOptimizeState, and leaves the card not optimized.
                host.Send(new GHCardPositionOptimized
                {
                    Location = GHCardLocation.Bottom, IsCardPositionOptimized = false, IsCancelled = true, ErrorID = "O3", Error = "no spray",
                    StateBeforeError = OptimizationState.InProgress
                });
                TestHost.WaitFor(() => events.OfType<GhCardOptimizeCompletedEventArgs>().Any());
                var optimized = cards.GetCardStatus(GhCardDetails.BottomCardId);
                Assert.Equal(("O3", "no spray", true, MsOptimizeState.InProgress), (optimized.MsErrorId, optimized.MsError, optimized.MsIsCancelled, optimized.MsStateBeforeError));
                Assert.False(optimized.IsOptimized);

                host.Send(new GHLCStabilizedResponse { Location = GHCardLocation.Top, IsStabilized = true, ErrorID = "S0", Error = "none" });
                // There is one status event per state message plus one for the stabilized answer:
                // 6 + 4 + 1 = 11. The position result raises a completed event instead, so it is
                // not counted.
                TestHost.WaitFor(() => events.OfType<GhCardOptimizationStatusEventArgs>().Count() == lcStates.Length + msStates.Length + 1);
                var stabilized = cards.GetCardStatus(GhCardDetails.TopCardId);
                Assert.Equal((true, "S0", "none"), (stabilized.LcIsStabilized, stabilized.LcErrorId, stabilized.LcError));
            }
        }

        [Fact]
        public void MsModuleInfo_RaisesDeviceSourceDetectedOrChanged()
        {
            using (var host = new TestHost())
            {
                var events = Events(host);
                host.Resolve<IGhCardsInfo>();

                // The first GH MS module is detected. A later, differing module info raises a
                // changed event, not a second detected one.
                host.Send(new GHMSModuleInfo { ModuleType = GHModuleType.MS, IsGHModule = true, ModelName = "Orbi" });
                TestHost.WaitFor(() => events.OfType<GhDeviceSourceDetectedEventArgs>().Any());
                host.Send(new GHMSModuleInfo { ModuleType = GHModuleType.MS, IsGHModule = false, ModelName = "Other" });
                TestHost.WaitFor(() => events.OfType<GhDeviceSourceChangedEventArgs>().Any());

                Assert.Single(events.OfType<GhDeviceSourceDetectedEventArgs>());
                Assert.Contains(host.AuditTrail, m => m.Contains("isGHModule =False, modelName =Other"));
            }
        }

        [Fact]
        public void EmitterOptimization_SendsTheCardDefaultsOrTheUserSettings_OnlyForAnInsertedCard()
        {
            using (var host = new TestHost())
            {
                var starts = host.Receive<GHOptimizePositionRequest>();
                var cancels = host.Receive<GHOptimizePositionCancelRequest>();
                var events = Events(host);
                var cards = host.Resolve<IGhCardsInfo>();
                host.Send(Card(GHCardLocation.Top));
                TestHost.WaitFor(() => events.OfType<GhCardInsertedEventArgs>().Any());

                // With UseDefaults, the request carries the card's own settings (0.3, 20, 45), and
                // the user's 70 is not sent.
                Assert.True(cards.StartEmitterOptimization(GhCardDetails.TopCardId, new GhCardOptimizationSettings { UseDefaults = true, UserDefinedPercentBForOptimization = 70 }));
                TestHost.WaitFor(() => starts.Count == 1);
                var request = starts.Single();
                Assert.Equal((GHCardLocation.Top, true, 0.3, 20, 45), (request.Location, request.UseDefaults, request.FlowRateInMicroLPM, request.PercentB, request.TemperatureInC));
                // Requests go out under the XCalibur VI Extension client id.
                Assert.Equal(ListenerConstants.XCaliburViExtClientId, request.DeviceID);
                Assert.True(cards.GetCardStatus(GhCardDetails.TopCardId).IsOptimizationRequested);

                var user = new GhCardOptimizationSettings
                {
                    UseDefaults = false, UserDefinedFlowRateForOptimizationInMicroLpm = 0.8, UserDefinedPercentBForOptimization = 35, UserDefinedTemperatureForOptimizationInC = 55
                };
                // Without UseDefaults, the user's values are sent as given and kept in the card's
                // settings.
                Assert.True(cards.StartEmitterOptimization(GhCardDetails.TopCardId, user));
                TestHost.WaitFor(() => starts.Count == 2);
                request = starts.Last();
                Assert.Equal((false, 0.8, 35, 55), (request.UseDefaults, request.FlowRateInMicroLPM, request.PercentB, request.TemperatureInC));
                Assert.Equal(35, cards.GetCardDetails(GhCardDetails.TopCardId).OptimizationSettings.UserDefinedPercentBForOptimization);
                Assert.Contains(host.AuditTrail, m => m.StartsWith("StartEmitterOptimization- Location: Top, UseDefaults: False"));

                // A card that is not inserted and an unknown id are both refused with false and
                // send nothing, so starts stays at 2.
                Assert.False(cards.StartEmitterOptimization(GhCardDetails.BottomCardId, user));
                Assert.False(cards.StartEmitterOptimization("7", user));
                Assert.False(cards.CancelOptimization(GhCardDetails.BottomCardId));
                Assert.True(cards.CancelOptimization(GhCardDetails.TopCardId));
                TestHost.WaitFor(() => cancels.Count == 1);
                Assert.Equal(GHCardLocation.Top, cancels.Single().Location);
                Assert.Contains(host.AuditTrail, m => m == "CancelOptimization- Location: Top");
                Assert.Equal(2, starts.Count);
            }
        }

        [Fact]
        public void GhConfiguration_IsFormedFromBothModuleInfos_AndCached()
        {
            using (var host = new TestHost())
            {
                var cards = host.Resolve<IGhCardsInfo>();
                // The configuration type follows the IsGHModule flags of the LC and MS answers.
                var branches = new[]
                {
                    (true, true, GhConfigurationType.AsModuleAndMsModule), (false, true, GhConfigurationType.MsModule),
                    (true, false, GhConfigurationType.AsModule), (false, false, GhConfigurationType.Ignore)
                };
                foreach (var (lcIsGh, msIsGh, expected) in branches)
                {
                    // Each call without fromCacheDirectly asks the peers again, so every branch is
                    // formed from its own answers.
                    AnswerModuleInfos(host, Lc(lcIsGh), Ms(msIsGh));
                    Assert.Equal(expected, cards.GetGhConfiguration().GatesheadConfigurationType);
                }

                AnswerModuleInfos(host, Lc(true), Ms(true));
                var configuration = cards.GetGhConfiguration();
                Assert.True(configuration.CanLcSupportTandemMode);
                // Enums and the driver Version come out as text. A Tandem LC gives
                // CanLcSupportTandemMode.
                Assert.Equal(("Vanquish", "Neo", "2.1.0", "Nano", "Tandem", "Direct"), (configuration.AsModuleInfo.FamilyName, configuration.AsModuleInfo.LcModel,
                    configuration.AsModuleInfo.DriverVersion, configuration.AsModuleInfo.FlowRegime, configuration.AsModuleInfo.LcType, configuration.AsModuleInfo.InjectionWorkflow));
                Assert.Equal("Orbitrap", configuration.MsModuleInfo.ModelName);
                // fromCacheDirectly returns the very instance formed by the last query.
                Assert.Same(configuration, cards.GetGhConfiguration(fromCacheDirectly: true));
            }
        }

        [Fact]
        public void GhConfiguration_OnTimeout_IsFormedFromWhatCame()
        {
            using (var host = new TestHost())
            {
                var cards = host.Resolve<IGhCardsInfo>();
                var single = Lc(true);
                single.ModuleInfo = new GHLCModuleInfo { ModuleType = GHModuleType.LC, IsGHModule = true, LCType = GHLCType.Single };
                // Only the LC answers, so the query ends on its timeout and is formed from that
                // answer alone: AsModule, no MS info, and no tandem for a Single LC.
                AnswerModuleInfos(host, single);

                var configuration = cards.GetGhConfiguration();

                Assert.Equal(GhConfigurationType.AsModule, configuration.GatesheadConfigurationType);
                Assert.False(configuration.CanLcSupportTandemMode);
                Assert.Null(configuration.MsModuleInfo);
            }
        }

        [Fact]
        public void Equilibration_ValidatesTheMethod_StartsAndStops_AndRaisesTheCompletedEvents()
        {
            using (var host = new TestHost())
            {
                var validations = host.Receive<GHValidateMethodforEquilibrateRequest>();
                // The instrument answers the one validation request with two responses, one per
                // module type. The result pairs them as LC and MS.
                host.Instrument.Subscribe<GHValidateMethodforEquilibrateRequest>("answer", (data, time) =>
                {
                    host.Send(new GHValidateMethodforEquilibrateResponse { ModuleType = GHModuleType.LC, IsValid = true }, ViExtExchangeType.Response);
                    host.Send(new GHValidateMethodforEquilibrateResponse { ModuleType = GHModuleType.MS, IsValid = false, ErrorID = "V2", Error = "no MS method" }, ViExtExchangeType.Response);
                });
                var starts = host.Receive<GHLCEquilibrateRequest>(request => new GHLCEquilibrateResponse { Location = request.Location, IsDone = true });
                var stops = host.Receive<GHLCStopEquilibrateRequest>(request => new GHLCStopEquilibrateResponse { Location = request.Location, IsStopped = false, ErrorID = "Q1" });
                var events = Events(host);
                var cards = host.Resolve<IGhCardsInfo>();

                // .Result blocks until the validation result is in.
                var validation = cards.ValidateEquilibrateMethod(GhCardDetails.BottomCardId, "method.meth").Result;
                Assert.True(validation.LcMethodValidationResponse.IsValid);
                Assert.Equal((false, "V2", "no MS method"), (validation.MsMethodValidationResponse.IsValid, validation.MsMethodValidationResponse.ErrorId, validation.MsMethodValidationResponse.Error));
                Assert.Equal((GHCardLocation.Bottom, "method.meth"), (validations.Single().Location, validations.Single().MethodPath));
                // A blank path throws before any task is returned. A fault inside the task would
                // not reach Assert.Throws.
                Action validateBlankMethod = () => cards.ValidateEquilibrateMethod(GhCardDetails.TopCardId, " ");
                Assert.Throws<ArgumentNullException>(validateBlankMethod);

                Assert.True(cards.StartEquilibration(GhCardDetails.TopCardId, "equilibrate.meth").Result);
                TestHost.WaitFor(() => events.OfType<GhEquilibrateRequestCompletedEventArgs>().Any());
                Assert.Equal((GHCardLocation.Top, "equilibrate.meth"), (starts.Single().Location, starts.Single().MethodPath));
                var started = events.OfType<GhEquilibrateRequestCompletedEventArgs>().Single();
                Assert.Equal((EquilibrateRequestType.Start, true, GhCardDetails.TopCardId), (started.RequestType, started.IsSuccess, started.CardId));

                // The task gives true although the peer answers IsStopped false. The outcome
                // reaches subscribers only through the event's IsSuccess and ErrorId.
                Assert.True(cards.StopEquilibration(GhCardDetails.BottomCardId).Result);
                TestHost.WaitFor(() => events.OfType<GhEquilibrateRequestCompletedEventArgs>().Count() == 2);
                Assert.Equal(GHCardLocation.Bottom, stops.Single().Location);
                // Each request gets its own RequestID.
                Assert.NotEqual(starts.Single().RequestID, stops.Single().RequestID);
                var stopped = events.OfType<GhEquilibrateRequestCompletedEventArgs>().Last();
                Assert.Equal((EquilibrateRequestType.Stop, false, "Q1"), (stopped.RequestType, stopped.IsSuccess, stopped.ErrorId));
            }
        }

        [Fact]
        public void CardEvent_WritesTheCardStatusIntoTheCurrentInjectionRuntimeData()
        {
            using (var host = new TestHost())
            {
                var injection = new Injection();
                // Card events write the card status into the current injection's runtime data.
                host.WorkflowData = new LinearWorkflow { CurrentInjection = injection };
                var cards = host.Resolve<IGhCardsInfo>();

                host.Send(new GHCardFailure { Location = GHCardLocation.Top, ErrorID = "L1" });
                host.Send(new GHCardFailure { Location = GHCardLocation.Bottom, ErrorID = "R1" });
                TestHost.WaitFor(() => injection.RuntimeData.Count == 2);

                // Top is stored under leftCardStatus and Bottom under rightCardStatus.
                Assert.Equal("L1", ((GhCardStatus)injection.RuntimeData["leftCardStatus"]).MsErrorId);
                Assert.Equal("R1", ((GhCardStatus)injection.RuntimeData["rightCardStatus"]).MsErrorId);

                // The subscription is made only now. The equilibrate answer below, sent with no
                // request before it, must still raise an event for the bottom card.
                var events = Events(host);
                host.Send(new GHLCEquilibrateResponse { Location = GHCardLocation.Bottom, IsDone = true });
                TestHost.WaitFor(() => events.OfType<GhEquilibrateRequestCompletedEventArgs>().Any(e => e.CardId == GhCardDetails.BottomCardId));
            }
        }

        /// <summary>
        /// Subscribe before sending anything. Events may arrive on other threads, hence the
        /// concurrent queue.
        /// </summary>
        private static ConcurrentQueue<GhCardEventArgsBase> Events(TestHost host)
        {
            var events = new ConcurrentQueue<GhCardEventArgsBase>();
            host.Resolve<ISubjectWrapper<GhCardEventArgsBase>>().Events.Subscribe(events.Enqueue);
            return events;
        }

        /// <summary>
        /// SerialNo is "SN-" plus the location name, so "SN-Top" or "SN-Bottom".
        /// </summary>
        private static GHCardInserted Card(GHCardLocation location)
        {
            return new GHCardInserted
            {
                Location = location,
                CardState = new GHCardState { IsCardInserted = true, IsCardActive = true, IsCardPositionOptimized = true },
                CardUsageInfo = new GHCardUsageInfo { NoOfInjectionsPerformed = 12, TotalTimeUsedInMins = 340 },
                CardInfo = new GHCardInfo
                {
                    CardType = GHCardType.Nano, SerialNo = "SN-" + location, Model = "GH-75", FlowRateForOptimizationInMicroLPM = 0.3,
                    PercentBForOptimization = 20, TemperatureForOptimizationInC = 45, MaxRecommendedUsageTimeInHours = 500
                }
            };
        }

        private static GHModules Lc(bool isGhModule)
        {
            return new GHModules
            {
                ModuleInfo = new GHLCModuleInfo
                {
                    ModuleType = GHModuleType.LC, IsGHModule = isGhModule, FamilyName = "Vanquish", LCModel = GHLCModel.Neo, DriverVersion = new Version(2, 1, 0),
                    FlowRegime = GHFlowRegime.Nano, LCType = GHLCType.Tandem, InjectionWorkflow = GHInjectionWorkflow.Direct
                }
            };
        }

        private static GHModules Ms(bool isGhModule)
        {
            return new GHModules { ModuleInfo = new GHMSModuleInfo { ModuleType = GHModuleType.MS, IsGHModule = isGhModule, ModelName = "Orbitrap" } };
        }

        /// <summary>
        /// Every GHInfoRequest the instrument side sees is answered with each of the given modules,
        /// sent as responses.
        /// </summary>
        private static void AnswerModuleInfos(TestHost host, params GHModules[] answers)
        {
            host.Instrument.Subscribe<GHInfoRequest>("answer", (data, time) =>
            {
                foreach (var answer in answers)
                {
                    host.Send(answer, ViExtExchangeType.Response);
                }
            });
        }

        /// <summary>
        /// RuntimeData is written from the client's event handling rather than the test thread, so
        /// it is a concurrent dictionary.
        /// </summary>
        private sealed class Injection : ISupportRuntimeData
        {
            public IDictionary<string, object> RuntimeData { get; } = new ConcurrentDictionary<string, object>();
        }

        private sealed class LinearWorkflow : ILinearWorkflowControllerData
        {
            public object CurrentInjection { get; set; }
        }
    }
}
