/*
 * Connects the host's card handling to a message bus reached through the VI-extension provider.
 * Requests for card info, optimization start and cancel, module info, method validation and
 * equilibration start and stop are raised toward the GH manager recipient, and subscribed handlers
 * receive the replies and device notifications. Handlers write replies into a per-card dictionary
 * keyed by the top and bottom card ids, add audit records, and re-publish typed events through the
 * card subject. Query methods build new GhCardDetails or GhCardStatus objects from that dictionary
 * without any bus traffic. The configuration and method-validation calls block the caller until
 * enough replies arrive or a timeout passes, using a temporary subscription that is removed in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Microsoft.Extensions.Logging;
using Polly;
using Brimerel.Xcalibur.Common.Models;
using Brimerel.Xcalibur.Common.Models.Configuration;
using Brimerel.Xcalibur.Common.Models.Experiment;
using Brimerel.Xcalibur.Common.Models.GatesheadConfiguration;
using Brimerel.Xcalibur.Common.Models.GhCard;
using Brimerel.Xcalibur.Common.Models.GhCard.Events;
using Brimerel.Xcalibur.Service.Contracts;
using Brimerel.Xcalibur.Service.Contracts.Auditing;
using Brimerel.Xcalibur.Service.Contracts.Constants;
using Brimerel.Xcalibur.Service.Contracts.Workflow;
using Brimerel.Xcalibur.Service.Utilities;
using TNGVIExtDataContracts;
using static Brimerel.Xcalibur.Common.Models.GhCard.Events.EquilibrateRequestType;


namespace Brimerel.Xcalibur.Service.Module.ViExtension.Clients
{
    [ExcludeFromCodeCoverage]
    // ReSharper disable once RedundantNameQualifier
    // ReSharper disable once ClassNeverInstantiated.Global
    // ReSharper disable once InconsistentNaming    
    internal class GatesHeadViExtClient : IViExtListener, IDisposable, IGhCardsInfo
    {
        #region InnerClass
        /// <summary>
        /// Collects the MS and LC module descriptions that come back for one configuration query.
        /// The bus callback writes into it while the waiting caller later reads it, so every access
        /// goes through the _dataBlock lock. GetGhConfiguration creates a fresh instance per call,
        /// so replies from an earlier query are never mixed into a later result.
        /// </summary>
        private class GhModuleInfoResponses
        {
            /// <summary>
            /// Stores one reply. An object of any other type is logged as a warning and dropped. An
            /// LC reply is kept only when its info is the LC-specific subtype, so an LC-typed reply
            /// carrying plain GHModuleInfo is ignored. Module types other than LC and MS are also
            /// ignored, and a second reply of the same kind overwrites the first.
            /// </summary>
            public void SetModuleInfo(object data, ILogger logger = null)
            {
                lock (_dataBlock)
                {
                    var module = data as GHModules;

                    if (module == null)
                    {
                        logger?.LogWarning("SetModuleInfo: object is not of GHModules type");
                        return;
                    }

                    var ghModuleInfo = module.ModuleInfo;

                    if (ghModuleInfo.ModuleType == GHModuleType.LC && ghModuleInfo is GHLCModuleInfo lcInfo)
                    {
                        _lcModuleInfo = lcInfo;

                        // The LC-only fields are logged after the shared ones; they exist only on
                        // the LC subtype matched above.
                        LogBaseModuleInfo(lcInfo, logger);
                        logger?.LogInformation($"Flow Regime: {lcInfo.FlowRegime}");
                        logger?.LogInformation($"Injection Workflow: {lcInfo.InjectionWorkflow}");
                        logger?.LogInformation($"LC Model: {lcInfo.LCModel}");
                        logger?.LogInformation($"LC Type: {lcInfo.LCType}");
                    }
                    else if (ghModuleInfo.ModuleType == GHModuleType.MS)
                    {
                        _msModuleInfo = ghModuleInfo;

                        LogBaseModuleInfo(ghModuleInfo, logger);
                    }
                }
            }

            /// <summary>
            /// Logs the fields shared by both module kinds. A null string or a null driver version
            /// is logged as empty text, so each line is still written.
            /// </summary>
            private void LogBaseModuleInfo(GHModuleInfo ghModuleInfo, ILogger logger = null)
            {
                logger?.LogInformation("Driver Version: " + (ghModuleInfo.DriverVersion?.ToString() ?? string.Empty));
                logger?.LogInformation("Family Name: " + (ghModuleInfo.FamilyName ?? string.Empty));
                logger?.LogInformation($"Is GH Module: {ghModuleInfo.IsGHModule}");
                logger?.LogInformation("Model Name: " + (ghModuleInfo.ModelName ?? string.Empty));
                logger?.LogInformation($"Model Type: {ghModuleInfo.ModuleType}");
                logger?.LogInformation("Serial No: " + (ghModuleInfo.SerialNo ?? string.Empty));
            }

            /// <summary>
            /// A module that never replied counts as not GH, the same as one that replied with the
            /// flag cleared.
            /// </summary>
            private bool MsIsGhModule => _msModuleInfo != null && _msModuleInfo.IsGHModule;

            private bool LcIsGhModule => _lcModuleInfo != null && _lcModuleInfo.IsGHModule;

            private static bool IsTandemInjectionType(GHLCType ghLcWorkflowMode)
            {
                return ghLcWorkflowMode == GHLCType.Tandem;
            }

            /// <summary>
            /// Tandem support depends only on the LC type and not on IsGHModule. With no LC reply
            /// it is false.
            /// </summary>
            private bool LcSupportsTandemMode => _lcModuleInfo != null && IsTandemInjectionType(_lcModuleInfo.LCType);

            /// <summary>
            /// Maps the two GH flags to a configuration type. Both set gives AsModuleAndMsModule,
            /// only MS gives MsModule, and only LC gives AsModule. Neither set, including when no
            /// replies arrived at all, leaves Ignore. Each info section is null when its reply
            /// never came, so a timed-out query still returns a partial answer. Enum values are
            /// passed on as their names.
            /// </summary>
            public GatesheadConfigurationResponse FormGhConfiguration()
            {
                lock (_dataBlock)
                {
                    var configurationType = GhConfigurationType.Ignore;
                    

                    if (MsIsGhModule && LcIsGhModule)
                    {
                        configurationType = GhConfigurationType.AsModuleAndMsModule;
                    }
                    else if (MsIsGhModule)
                    {
                        configurationType = GhConfigurationType.MsModule;
                    }
                    else if (LcIsGhModule)
                    {
                        configurationType = GhConfigurationType.AsModule;
                    }

                    var response = new GatesheadConfigurationResponse
                    {
                        GatesheadConfigurationType = configurationType,
                        CanLcSupportTandemMode = LcSupportsTandemMode,
                        MsModuleInfo = _msModuleInfo == null ? null : new ModuleInfo
                        {
                            FamilyName = _msModuleInfo.FamilyName,
                            ModelName = _msModuleInfo.ModelName,
                            DriverVersion = _msModuleInfo.DriverVersion?.ToString() ?? string.Empty
                        },
                        AsModuleInfo = _lcModuleInfo == null ? null : new LcModuleInfo
                        {
                            FamilyName = _lcModuleInfo.FamilyName,
                            ModelName = _lcModuleInfo.ModelName,
                            LcModel = _lcModuleInfo.LCModel.ToString(),
                            DriverVersion = _lcModuleInfo.DriverVersion?.ToString() ?? string.Empty,
                            FlowRegime = _lcModuleInfo.FlowRegime.ToString(),
                            LcType = _lcModuleInfo.LCType.ToString(),
                            InjectionWorkflow = _lcModuleInfo.InjectionWorkflow.ToString()
                        }
                    };

                    

                    return response;
                }
            }

            /// <summary>
            /// True once one reply of each kind is stored, whatever their IsGHModule flags say;
            /// GetGhConfiguration uses it to stop waiting early. An LC reply with the wrong info
            /// subtype never fills _lcModuleInfo, so in that case the caller waits out the full
            /// timeout.
            /// </summary>
            public bool HasBothResponses()
            {
                lock (_dataBlock)
                {
                    return _msModuleInfo != null && _lcModuleInfo != null;
                }
            }

            /// <summary>
            /// Private to this instance, so the lock covers only the two module fields below.
            /// </summary>
            private readonly object _dataBlock = new object();

            private GHModuleInfo _msModuleInfo;
            private GHLCModuleInfo _lcModuleInfo;
        }

        #endregion

        /// <summary>
        /// The card dictionary is built here with exactly two keys, top and bottom, each seeded
        /// with its location name. No code in this class adds or removes keys. Because of that, any
        /// lookup by another id throws KeyNotFoundException unless ContainsKey is checked first.
        /// The subject handler is registered before Initialization so that events raised from the
        /// first replies already reach SubjectEventHandler.
        /// </summary>
        public GatesHeadViExtClient(IViExtensionProvider viExtensionProvider, ILoggerFactory loggerFactory,
            IAuditTrailManager auditTrailManager, ISubjectWrapper<GhCardEventArgsBase> ghCardSubject, IObservableHandlerRegistry handlerRegistry)
        {
            // The logger category is the namespace of this class, not its full type name.
            _logger = loggerFactory.CreateLogger(typeof(GatesHeadViExtClient).Namespace);
            _viExtensionProvider = viExtensionProvider;
            _auditTrailManager = auditTrailManager;
            _ghCardSubject = ghCardSubject;

            _ghCardDetailsDict = new Dictionary<string, GhCardDetails>
            {
                { GhCardDetails.TopCardId , new GhCardDetails(GHCardLocation.Top.ToString())},
                { GhCardDetails.BottomCardId , new GhCardDetails(GHCardLocation.Bottom.ToString())}
            };

            // Every card event this class raises on the subject also goes to SubjectEventHandler,
            // which copies the card status into the current injection's runtime data.
            handlerRegistry.Register("GH", _ghCardSubject.Events, SubjectEventHandler);
            // Subscribes the bus handlers and immediately asks for card info, so the dictionary
            // starts filling soon after construction.
            Initialization();
        }

        /// <summary>
        /// Answers from the cached statuses only and makes no bus request. The result is whatever
        /// the handlers last stored, each wrapped in a new GhCardStatus built by its constructor.
        /// </summary>
        public Dictionary<string, GhCardStatus> GetAllCardStatus()
        {
            _logger?.LogInformation($"{nameof(GetAllCardStatus)}()");

            var dict = new Dictionary<string, GhCardStatus>
            {
                { GhCardDetails.TopCardId, new GhCardStatus(_ghCardDetailsDict[GhCardDetails.TopCardId].Status)},
                {GhCardDetails.BottomCardId, new GhCardStatus(_ghCardDetailsDict[GhCardDetails.BottomCardId].Status)},
            };
            return dict;
        }

        /// <summary>
        /// An id other than the two fixed keys throws KeyNotFoundException, because there is no
        /// ContainsKey check here.
        /// </summary>
        public GhCardStatus GetCardStatus(string cardId)
        {
            _logger?.LogInformation($"{nameof(GetCardStatus)}()");
            return new GhCardStatus(_ghCardDetailsDict[cardId].Status);
        }

        /// <summary>
        /// Builds a new GhCardDetails from the cached entry. An unknown id throws
        /// KeyNotFoundException.
        /// </summary>
        public GhCardDetails GetCardDetails(string cardId, bool fromCacheDirectly = false)
        {
            _logger?.LogInformation($"{nameof(GetCardDetails)}()");
            return new GhCardDetails(_ghCardDetailsDict[cardId]);
        }

        /// <summary>
        /// Same as GetCardDetails for both slots. The returned dictionary is new on each call, and
        /// both keys are always present.
        /// </summary>
        public Dictionary<string, GhCardDetails> GetAllCardDetails()
        {
            _logger?.LogInformation($"{nameof(GetAllCardDetails)}()");

            var dict = new Dictionary<string, GhCardDetails>
            {
                { GhCardDetails.TopCardId, new GhCardDetails(_ghCardDetailsDict[GhCardDetails.TopCardId])},
                { GhCardDetails.BottomCardId, new GhCardDetails(_ghCardDetailsDict[GhCardDetails.BottomCardId])}
            };
            return dict;
        }

        /// <summary>
        /// Reflects the last inserted flag stored by the insert, eject and card-info handlers, not
        /// a live query.
        /// </summary>
        public bool IsAnyCardInserted()
        {
            return _ghCardDetailsDict.Values.Any(t => t.Status.IsCardInserted);
        }


        /// <summary>
        /// Returns false without sending anything when the id is unknown or the card is not
        /// inserted. Otherwise it updates the cached settings, marks optimization as requested,
        /// raises the request and returns true once it has been sent. The outcome arrives later
        /// through GhCardOptimizedResponseHandler, which clears the requested flag. settings must
        /// not be null.
        /// </summary>
        public bool StartEmitterOptimization(string cardId, GhCardOptimizationSettings settings)
        {
            _logger?.LogInformation("StartEmitterOptimization");

            // The card must be inserted
            if (!CheckCardExistence(cardId, nameof(StartEmitterOptimization)))
            {
                return false;
            }

            // Set the optimization settings when use-defaults is not specified
            if (!settings.UseDefaults)
            {
                // Caller-supplied values are copied into the cache, so later card-detail reads
                // show them. In default mode, earlier user values are left as they were.
                _ghCardDetailsDict[cardId].OptimizationSettings.UserDefinedFlowRateForOptimizationInMicroLpm = settings.UserDefinedFlowRateForOptimizationInMicroLpm;
                _ghCardDetailsDict[cardId].OptimizationSettings.UserDefinedPercentBForOptimization = settings.UserDefinedPercentBForOptimization;
                _ghCardDetailsDict[cardId].OptimizationSettings.UserDefinedTemperatureForOptimizationInC = settings.UserDefinedTemperatureForOptimizationInC;
            }

            // Reset any user-defined setting explicitly
            _ghCardDetailsDict[cardId].OptimizationSettings.UseDefaults = settings.UseDefaults;

            // Stays set until the optimized response for this card arrives and clears it.
            _ghCardDetailsDict[cardId].Status.SetOptimizationRequested(true);

            // Send the optimize position request
            var ghCardLocation = (cardId == GhCardDetails.TopCardId) ? GHCardLocation.Top : GHCardLocation.Bottom;
            var request = new GHOptimizePositionRequest
            {
                Location = ghCardLocation,
                UseDefaults = settings.UseDefaults,
                FlowRateInMicroLPM = settings.UseDefaults ?
                    _ghCardDetailsDict[cardId].OptimizationSettings.FlowRateForOptimizationInMicroLpm : settings.UserDefinedFlowRateForOptimizationInMicroLpm,
                PercentB = settings.UseDefaults ?
                    _ghCardDetailsDict[cardId].OptimizationSettings.PercentBForOptimization : settings.UserDefinedPercentBForOptimization,
                TemperatureInC = settings.UseDefaults ?
                    _ghCardDetailsDict[cardId].OptimizationSettings.TemperatureForOptimizationInC : settings.UserDefinedTemperatureForOptimizationInC,
                RequestID = OptimizationRequestId,
                DeviceID = ListenerConstants.XCaliburViExtClientId
            };

            _logger?.LogInformation("StartEmitterOptimization, GHOptimizePositionRequest");
            _logger?.LogInformation($"Location: {request.Location}");
            _logger?.LogInformation($"UseDefaults: {request.UseDefaults}");
            _logger?.LogInformation($"FlowRateInMicroLPM: {request.FlowRateInMicroLPM}");
            _logger?.LogInformation($"PercentB: {request.PercentB}");
            _logger?.LogInformation($"TemperatureInC: {request.TemperatureInC}");
            // RequestID is nullable, so a missing id is logged as the empty GUID.
            _logger?.LogInformation($"RequestID: {request.RequestID ?? Guid.Empty}");
            _logger?.LogInformation($"DeviceID: {request.DeviceID}");

            //optimize position request audit trail
            string message = $"StartEmitterOptimization- Location: { request.Location}, UseDefaults: { request.UseDefaults}, ";
            message += $"FlowRateInMicroLPM: {request.FlowRateInMicroLPM}, PercentB: {request.PercentB}, ";
            message += $"TemperatureInC: {request.TemperatureInC}";
            // The audit record is committed before the request is raised, so it exists even if
            // RaiseEvent then throws.
            _auditTrailManager.LogEventRecordAndCommit(message, string.Empty, string.Empty);

            // If RaiseEvent throws, the exception reaches the caller after the cached settings and
            // the requested flag have already been changed.
            _viExtensionProvider.RaiseEvent(request, new List<RecipientType> { RecipientType.GHMgr }, ViExtExchangeType.ExMgrToViExts);

            return true;
        }

        /// <summary>
        /// Checks an unknown id first with ContainsKey, so the indexer in the second check cannot
        /// throw. messagePrefix only labels the log line.
        /// </summary>
        private bool CheckCardExistence(string cardId, string messagePrefix)
        {
            if (!_ghCardDetailsDict.ContainsKey(cardId))
            {
                _logger?.LogInformation($"{messagePrefix} - invalid cardId {cardId}");
                return false;
            }

            if (!_ghCardDetailsDict[cardId].Status.IsCardInserted)
            {
                _logger?.LogInformation($"{messagePrefix} - card {cardId} is not inserted");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Uses the same guard as StartEmitterOptimization and returns true once the request is
        /// raised. Local status is left unchanged here; any change is applied only when later
        /// replies are handled.
        /// </summary>
        public bool CancelOptimization(string cardId)
        {
            _logger?.LogInformation("CancelOptimization");

            // The card must be inserted
            if (!CheckCardExistence(cardId, nameof(CancelOptimization)))
            {
                return false;
            }

            // Any id other than the top id maps to Bottom, but only the two known ids pass the
            // guard.
            var ghCardLocation = (cardId == GhCardDetails.TopCardId) ? GHCardLocation.Top : GHCardLocation.Bottom;
            var request = new GHOptimizePositionCancelRequest
            {
                Location = ghCardLocation,
                RequestID = OptimizeCancelRequestId,
                DeviceID = ListenerConstants.XCaliburViExtClientId
            };

            _logger?.LogInformation("CancelOptimization, GHOptimizePositionCancelRequest");
            _logger?.LogInformation($"Location: {request.Location}");
            _logger?.LogInformation($"RequestID: {request.RequestID ?? Guid.Empty}");
            _logger?.LogInformation($"DeviceID: {request.DeviceID}");

            string message = $"CancelOptimization- Location: { request.Location}";
            // The cancel is audited before it is sent, as with the start request.
            _auditTrailManager.LogEventRecordAndCommit(message, string.Empty, string.Empty);
            
            _viExtensionProvider.RaiseEvent(request, new List<RecipientType> { RecipientType.GHMgr }, ViExtExchangeType.ExMgrToViExts);

            return true;
        }

        /// <summary>
        /// Only records that Dispose was called; repeated calls have no further effect.
        /// </summary>
        public void Dispose()
        {
            if (_disposed == false)
            {
                _disposed = true;
            }
        }
        /// <summary>
        /// Subscribes one handler per notification type. Three subscriptions use dedicated ids from
        /// ListenerConstants, and the rest share this class's full name as their subscriber id. The
        /// card-info handler is subscribed inside GetAllGhCardInfo, right before its request is
        /// sent.
        /// </summary>
        private void Initialization()
        {
            var subscriberId = typeof(GatesHeadViExtClient).FullName;
            _viExtensionProvider.Subscribe<GHCardInserted>(ListenerConstants.GhCardInsertedSubscribeId, GhCardInsertedResponseHandler);
            _viExtensionProvider.Subscribe<GHCardEjected>(subscriberId, GhCardEjectedResponseHandler);
            _viExtensionProvider.Subscribe<GHCardFailure>(ListenerConstants.GhCardFailureSubscribeId, GhCardFailureResponseHandler);
            _viExtensionProvider.Subscribe<GHCardPositionOptimized>(ListenerConstants.GhCardOptimizedSubscribeId, GhCardOptimizedResponseHandler);
            _viExtensionProvider.Subscribe<GHLCOptimizationState>(subscriberId, GhLcOptimizationStateChangeResponseHandler);
            _viExtensionProvider.Subscribe<GHMSOptimizationState>(subscriberId, GhMsOptimizationStateChangeResponseHandler);
            _viExtensionProvider.Subscribe<GHLCStabilizedResponse>(subscriberId, GhLcStabilizedResponseHandler);
            _viExtensionProvider.Subscribe<GHMSModuleInfo>(subscriberId, GhMsModuleInfoResponseHandler);
            _viExtensionProvider.Subscribe<GHLCEquilibrateResponse>(subscriberId, GhLcEquilibrateResponseHandler);
            _viExtensionProvider.Subscribe<GHLCStopEquilibrateResponse>(subscriberId, GhLcStopEquilibrateResponseHandler);
            // Asks for the state of every card at startup; the reply is handled by
            // GhCardInfoResponseHandler.
            GetAllGhCardInfo(subscriberId, GhCardInfoResponseHandler, GetAllCardDetailsRequestId);
        }

        /// <summary>
        /// Subscribes before raising the request, so a reply that comes back at once already finds
        /// its handler.
        /// </summary>
        private void GetAllGhCardInfo(string subscribeId, Action<object, DateTime> actions, Guid requestId)
        {
            _viExtensionProvider.Subscribe<GHCardInfoResponse>(subscribeId, actions);

            var request = new GHCardInfoRequest
            {
                RequestID = requestId,
                DeviceID = ListenerConstants.XCaliburViExtClientId
            };

            _logger?.LogInformation($"GetAllGhCardInfo, GHCardInfoRequest, requestID: {requestId}");
            _viExtensionProvider.RaiseEvent(request, new List<RecipientType> { RecipientType.GHMgr }, ViExtExchangeType.ExMgrToViExts);

        }

        /// <summary>
        /// Stores the error text and id on the card's status and publishes a failure event. The
        /// audit record carries the error text as its third argument. Exceptions are logged rather
        /// than rethrown, so a malformed message never propagates back into the bus callback.
        /// </summary>
        private void GhCardFailureResponseHandler(object data, DateTime messageTimeStamp)
        {
            _logger?.LogInformation("GhCardFailureResponseHandler");

            try
            {
                var ghCardFailure = data as GHCardFailure;
                if (ghCardFailure == null)
                {
                    _logger?.LogError("GhCardFailureResponseHandler: data is not of GHCardFailure type");
                    return;
                }
                string message = "CartFailure: location = " + ghCardFailure.Location.ToString() + ", failure = " + ghCardFailure.ErrorID;
                _logger?.LogInformation(message);
                _auditTrailManager.LogEventRecordAndCommit(message, string.Empty, ghCardFailure.Error);
                // Every location other than Top maps to the bottom card, so the indexer below
                // cannot miss.
                string cardIdentifier = (ghCardFailure.Location == GHCardLocation.Top) ? GhCardDetails.TopCardId : GhCardDetails.BottomCardId;
                GhCardStatus cardStatus = _ghCardDetailsDict[cardIdentifier].Status;
                cardStatus.MsError = ghCardFailure.Error;
                cardStatus.MsErrorId = ghCardFailure.ErrorID;
                _ghCardSubject?.RaiseEvent(new GhCardFailureEventArgs(cardIdentifier, cardStatus));
            }
            catch (Exception ex)
            {
                _logger?.LogError("GhCardFailureResponseHandler error " + ex.Message);
            }
        }

        /// <summary>
        /// Applies an LC optimization state change to the card and publishes an optimization status
        /// event. The previous state is saved only when the current one is not Failed or Cancelled.
        /// For example, current A then Failed sets Previous to A. A later B then leaves Previous at
        /// A, because the current state was Failed. Data of any other type is logged as an error.
        /// </summary>
        private void GhLcOptimizationStateChangeResponseHandler(object data, DateTime messageTimeStamp)
        {
            _logger?.LogInformation("GhLcOptimizationStateChangeResponseHandler");

            try
            {
                
                if (data is GHLCOptimizationState optimizationState)
                {
                    _logger?.LogInformation("GHLcOptimizationStateChangeResponse: loc =" + optimizationState.Location.ToString() + ", state =" + optimizationState.State.ToString());
                    string cardIdentifier = (optimizationState.Location == GHCardLocation.Top) ? GhCardDetails.TopCardId : GhCardDetails.BottomCardId;
                    GhCardStatus cardStatus = _ghCardDetailsDict[cardIdentifier].Status;
                    if (cardStatus.LcOptimizeState != LcOptimizeState.Failed && cardStatus.LcOptimizeState != LcOptimizeState.Cancelled)
                    {
                        cardStatus.PreviousLcOptimizeState = cardStatus.LcOptimizeState;
                    }

                    // The bus state is converted to the local enum through the ToLcOptimizeState
                    // extension.
                    cardStatus.LcOptimizeState = optimizationState.State.ToLcOptimizeState();

                    string message = $"GHLcOptimizationStateChangeResponse -{optimizationState.Location.ToString()}, LC={cardStatus.LcOptimizeState}, MS={cardStatus.MsOptimizeState}, isOptimized={cardStatus.IsOptimized}";
                    _logger?.LogInformation(message);
                    _ghCardSubject?.RaiseEvent(new GhCardOptimizationStatusEventArgs(cardIdentifier, cardStatus));

                }
                else
                {
                    _logger?.LogError("GhLcOptimizationStateResponseHandler: data is not of GHLCOptimizationState type");
                }



            }
            catch (Exception ex)
            {
                _logger?.LogError("GhLcOptimizationStateChangeResponseHandler error " + ex.Message);
            }

        }

        /// <summary>
        /// The MS counterpart of the LC handler, with the same rule: Failed and Cancelled are never
        /// saved as the previous MS state.
        /// </summary>
        private void GhMsOptimizationStateChangeResponseHandler(object data, DateTime messageTimeStamp)
        {
            _logger?.LogInformation("GHMscOptimizationStateChangeResponseHandler");

            try
            {

                if (data is GHMSOptimizationState optimizationState)
                {
                    _logger?.LogInformation("GHMsOptimizationStateChangeResponse: loc =" + optimizationState.Location.ToString() + ", state =" + optimizationState.State.ToString());
                    string cardIdentifier = (optimizationState.Location == GHCardLocation.Top) ? GhCardDetails.TopCardId : GhCardDetails.BottomCardId;
                    GhCardStatus cardStatus = _ghCardDetailsDict[cardIdentifier].Status;
                    if (cardStatus.MsOptimizeState != MsOptimizeState.Failed && cardStatus.MsOptimizeState != MsOptimizeState.Cancelled)
                    {
                        cardStatus.PreviousMsOptimizeState = cardStatus.MsOptimizeState;
                    }

                    // The bus state is converted to the local enum through the ToMsOptimizeState
                    // extension.
                    cardStatus.MsOptimizeState = optimizationState.State.ToMsOptimizeState();
                    _logger?.LogInformation($"GHMsOptimizationStateChangeResponse -{optimizationState.Location.ToString()}, LC={cardStatus.LcOptimizeState}, MS={cardStatus.MsOptimizeState}, isOptimized={cardStatus.IsOptimized}");

                    _ghCardSubject?.RaiseEvent(new GhCardOptimizationStatusEventArgs(cardIdentifier, cardStatus));
                }
                else
                {
                    _logger?.LogError("GhMsOptimizationStateChangeResponseHandler: data is not of GHMSOptimizationState type");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError("GhMsOptimizationStateChangeResponseHandler error " + ex.Message);
            }
        }

        /// <summary>
        /// Ends an optimization cycle. It stores the result flag, error id and text, and the cancel
        /// flag, plus the MS state before the error (null when the message carries none). It then
        /// clears the requested flag set by StartEmitterOptimization, audits, and publishes a
        /// completion event after all fields are written.
        /// </summary>
        private void GhCardOptimizedResponseHandler(object data, DateTime messageTimeStamp)
        {
            _logger?.LogInformation("GhCardOptimizedResponseHandler");

            try
            {
                if (data is GHCardPositionOptimized cardOptimized)
                {
                    string message = "optimizedResponse: loc =" + cardOptimized.Location.ToString() +
                        ", isOptimized =" + cardOptimized.IsCardPositionOptimized.ToString() + ", isCancelled =" + cardOptimized.IsCancelled.ToString() + ", errorID=" + cardOptimized.ErrorID +
                        ", error=" + cardOptimized.Error + ", MsStateBeforeError = " + (cardOptimized.StateBeforeError?.ToString() ?? "Unavailable");
                    _logger?.LogInformation(message);
                    _auditTrailManager.LogEventRecordAndCommit(message, string.Empty, string.Empty);

                    // Store the latest optimize status, so it can be read later when the method can not respond the request
                    string cardIdentifier = (cardOptimized.Location == GHCardLocation.Top) ? GhCardDetails.TopCardId : GhCardDetails.BottomCardId;
                    var cardStatus = _ghCardDetailsDict[cardIdentifier].Status;
                    _ghCardDetailsDict[cardIdentifier].Status.IsOptimized = cardOptimized.IsCardPositionOptimized;
                    _ghCardDetailsDict[cardIdentifier].Status.MsErrorId = cardOptimized.ErrorID;
                    _ghCardDetailsDict[cardIdentifier].Status.MsError = cardOptimized.Error;
                    _ghCardDetailsDict[cardIdentifier].Status.MsIsCancelled = cardOptimized.IsCancelled;
                    // StateBeforeError is nullable, and the null-conditional call keeps a missing
                    // value as null rather than converting it.
                    cardStatus.MsStateBeforeError = cardOptimized.StateBeforeError?.ToMsOptimizeState();
                    _ghCardDetailsDict[cardIdentifier].Status.SetOptimizationRequested(false);
                    _ghCardSubject?.RaiseEvent(new GhCardOptimizeCompletedEventArgs(cardIdentifier, cardStatus));
                }
                else
                {
                    _logger?.LogError("GhCardOptimizedResponseHandler: data is not of GHCardPositionOptimized type");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError("GhCardOptimizedResponseHandler error " + ex.Message);
            }
        }

        /// <summary>
        /// Stores the LC error, cancel and stabilized flags, then publishes the same optimization
        /// status event type as the state handlers. Data of any other type is dropped without a log
        /// line.
        /// </summary>
        private void GhLcStabilizedResponseHandler(object data, DateTime messageTimeStamp)
        {
            _logger?.LogInformation("GhLcStabilizedResponseHandler");

            try
            {
                if (data is GHLCStabilizedResponse stabilized)
                {
                    string message = "LcStabilizedResponse: loc =" + stabilized.Location.ToString() +
                        ", isStabilized =" + stabilized.IsStabilized.ToString() + ", errorID=" + stabilized.ErrorID +
                        ", error=" + stabilized.Error;
                    _logger?.LogInformation(message);
                    _auditTrailManager.LogEventRecordAndCommit(message, string.Empty, string.Empty);

                    // Store the latest optimize status, so it can be read later when the method can not respond the request
                    string cardIdentifier = (stabilized.Location == GHCardLocation.Top) ? GhCardDetails.TopCardId : GhCardDetails.BottomCardId;
                    var cardStatus = _ghCardDetailsDict[cardIdentifier].Status;
                    _ghCardDetailsDict[cardIdentifier].Status.LcErrorId = stabilized.ErrorID;
                    _ghCardDetailsDict[cardIdentifier].Status.LcError = stabilized.Error;
                    _ghCardDetailsDict[cardIdentifier].Status.LcIsCancelled = stabilized.IsCancelled;
                    _ghCardDetailsDict[cardIdentifier].Status.LcIsStabilized = stabilized.IsStabilized;
                    _ghCardSubject?.RaiseEvent(new GhCardOptimizationStatusEventArgs(cardIdentifier, cardStatus));
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError("GhLcStabilizedResponseHandler error " + ex.Message);
            }
        }

        /// <summary>
        /// Handles the reply to the startup card-info request. The reply's dictionary may hold top,
        /// bottom, both or neither. Each location present updates its card, and a missing one
        /// leaves that entry unchanged. Unlike the insert handler, no event is raised here.
        /// </summary>
        private void GhCardInfoResponseHandler(object data, DateTime messageTimeStamp)
        {
            _logger?.LogInformation("GhCardInfoResponseHandler");

            try
            {
                var cardInfoResponse = data as GHCardInfoResponse;
                if (cardInfoResponse == null)
                {
                    _logger?.LogError("GhCardInfoResponseHandler - response is not of GHCardInfoResponse type");
                    return;
                }
                IDictionary<GHCardLocation, GHCardInserted> cardInfoLocationDict = cardInfoResponse.CardInfo;
                if (cardInfoLocationDict != null && cardInfoLocationDict.ContainsKey(GHCardLocation.Top))
                {
                    UpdateGhCardInfo(cardInfoLocationDict[GHCardLocation.Top], GhCardDetails.TopCardId);
                }
                if (cardInfoLocationDict != null && cardInfoResponse.CardInfo.ContainsKey(GHCardLocation.Bottom))
                {
                    UpdateGhCardInfo(cardInfoLocationDict[GHCardLocation.Bottom], GhCardDetails.BottomCardId);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError("GhCardInfoResponseHandler error " + ex.Message);
            }
        }

        /// <summary>
        /// Resets the card's cached details and publishes GhCardInsertedEventArgs, the same event
        /// type used for insertion, so consumers tell the two apart by the status. IsCardEjected is
        /// only logged; the reset happens whatever its value.
        /// </summary>
        private void GhCardEjectedResponseHandler(object data, DateTime messageTimeStamp)
        {
            _logger?.LogInformation("GhCardEjectedResponseHandler");

            try
            {
                var ejected = data as GHCardEjected;
                if (ejected == null)
                {
                    _logger?.LogError("GhCardEjectedResponseHandler: data is not of GHCardEjected type");
                    return;
                }
                string message = "CartEjectedResponse: loc =" + ejected.Location.ToString() + ", isRejected =" + ejected.IsCardEjected.ToString();
                _logger?.LogInformation(message);
                _auditTrailManager.LogEventRecordAndCommit(message, string.Empty, string.Empty);
                string cardIdentifier = (ejected.Location == GHCardLocation.Top) ? GhCardDetails.TopCardId : GhCardDetails.BottomCardId;

                var cardDetails = _ghCardDetailsDict[cardIdentifier];
                cardDetails.Reset();
                _ghCardSubject?.RaiseEvent(new GhCardInsertedEventArgs(cardIdentifier, cardDetails.Status));
            }
            catch (Exception ex)
            {
                _logger?.LogError("GhCardEjectedResponseHandler error " + ex.Message);
            }
        }

        /// <summary>
        /// Resets the slot first so values left by the previous card do not carry over. It then
        /// applies the three state flags and calls UpdateGhCardInfo, which sets the same flags
        /// again from CardState and adds usage and card info. The event is raised last.
        /// </summary>
        private void GhCardInsertedResponseHandler(object data, DateTime messageTimeStamp)
        {
            _logger?.LogInformation("GhCardInsertedResponseHandler");

            try
            {
                var inserted = data as GHCardInserted;
                if (inserted == null)
                {
                    _logger?.LogError("GhCardInsertedResponseHandler: data is not of GHCardInserted type");
                    return;
                }
                // CardState is dereferenced here without a null check, so a null state throws
                // before the reset. The exception is caught below, and the slot keeps its previous
                // values.
                string message = "CartInsertedResponse: loc =" + inserted.Location.ToString() +
                    ", isInserted =" + inserted.CardState.IsCardInserted.ToString() +
                    ", isOptimized =" + inserted.CardState.IsCardPositionOptimized.ToString();
                _logger?.LogInformation(message);
                _auditTrailManager.LogEventRecordAndCommit(message, string.Empty, string.Empty);
                string cardIdentifier = (inserted.Location == GHCardLocation.Top) ? GhCardDetails.TopCardId : GhCardDetails.BottomCardId;

                _ghCardDetailsDict[cardIdentifier].Reset();

                var status = _ghCardDetailsDict[cardIdentifier].Status;
                _ghCardDetailsDict[cardIdentifier].Status.IsCardInserted = inserted.CardState.IsCardInserted;
                _ghCardDetailsDict[cardIdentifier].Status.IsOptimized = inserted.CardState.IsCardPositionOptimized;
                _ghCardDetailsDict[cardIdentifier].Status.IsCardActive = inserted.CardState.IsCardActive;

                UpdateGhCardInfo(inserted, cardIdentifier);
                _ghCardSubject?.RaiseEvent(new GhCardInsertedEventArgs(cardIdentifier, status));

            }
            catch (Exception ex)
            {
                _logger?.LogError("GhCardInsertedResponseHandler error " + ex.Message);
            }
        }

        /// <summary>
        /// Copies the three optional sections of an insert message into the cached details. A null
        /// section leaves its cached fields as they were, and null strings are stored as empty
        /// text. The optimization defaults copied here are what StartEmitterOptimization sends in
        /// default mode.
        /// </summary>
        private void UpdateGhCardInfo(GHCardInserted cardInserted, string cardIdentifier)
        {
            // Both callers pass only the two fixed ids, so this branch runs only if that changes.
            if (!_ghCardDetailsDict.ContainsKey(cardIdentifier))
            {
                _logger?.LogError("UpdateGhCardInfo: invalid Card Identifier " + cardIdentifier);
                return;
            }

            var cardDetails = _ghCardDetailsDict[cardIdentifier];
            cardDetails.Status.Location = cardInserted.Location.ToString();
            _logger?.LogInformation("Location: " + cardDetails.Status.Location);

            // Sets the same flags the insert handler already set; this is also the only place the
            // card-info reply updates them.
            GHCardState cardState = cardInserted.CardState;
            if (cardState != null)
            {
                cardDetails.Status.IsCardInserted = cardState.IsCardInserted;
                cardDetails.Status.IsCardActive = cardState.IsCardActive;
                cardDetails.Status.IsOptimized = cardState.IsCardPositionOptimized;
                cardDetails.Status.MsErrorId = cardState.ErrorID ?? string.Empty;
                cardDetails.Status.MsError = cardState.Error ?? string.Empty;

                _logger?.LogInformation($"cardState.IsCardInserted: {cardState.IsCardInserted}");
                _logger?.LogInformation($"cardState.IsCardActive: {cardState.IsCardActive}");
                _logger?.LogInformation($"cardState.IsCardPositionOptimized: {cardState.IsCardPositionOptimized}");
                _logger?.LogInformation("cardState.ErrorID: " + (cardState.ErrorID ?? string.Empty));
                _logger?.LogInformation("cardState.Error: " + (cardState.Error ?? string.Empty));
            }

            GHCardUsageInfo cardUsageInfo = cardInserted.CardUsageInfo;
            if (cardUsageInfo != null)
            {
                cardDetails.NoOfInjectionsPerformed = cardUsageInfo.NoOfInjectionsPerformed;
                cardDetails.TotalTimeUsedInMins = cardUsageInfo.TotalTimeUsedInMins;
                cardDetails.MaxPressureObservedInBar = cardUsageInfo.MaxPressureObservedInBar;
                cardDetails.MaxTemperatureObservedInC = cardUsageInfo.MaxTemperatureObservedInC;
                cardDetails.MaxFlowRateObservedInMicroLPM = cardUsageInfo.MaxFlowRateObservedInMicroLPM;

                _logger?.LogInformation($"cardUsageInfo.NoOfInjectionsPerformed: {cardUsageInfo.NoOfInjectionsPerformed}");
                _logger?.LogInformation($"cardUsageInfo.TotalTimeUsedInMin: {cardUsageInfo.TotalTimeUsedInMins}");
                _logger?.LogInformation($"cardUsageInfo.MaxPressureObservedInBar: {cardUsageInfo.MaxPressureObservedInBar}");
                _logger?.LogInformation($"cardUsageInfo.MaxTemperatureObservedInC: {cardUsageInfo.MaxTemperatureObservedInC}");
                _logger?.LogInformation($"cardUsageInfo.MaxFlowRateObservedInMicroLPM: {cardUsageInfo.MaxFlowRateObservedInMicroLPM}");
            }

            var cardInfo = cardInserted.CardInfo;
            if (cardInfo != null)
            {
                // Only Micro maps to Micro; any other card type value becomes Nano.
                cardDetails.CardType = cardInfo.CardType == GHCardType.Micro ? GhCardDetails.GhCardType.Micro : GhCardDetails.GhCardType.Nano;
                cardDetails.ShortDisplayName = cardInfo.ShortDisplayName ?? string.Empty;
                cardDetails.Model = cardInfo.Model ?? string.Empty;
                cardDetails.DisplayName = cardInfo.DisplayName ?? string.Empty;
                cardDetails.ColumnLengthInCm = cardInfo.ColumnLengthInCM;
                cardDetails.ColumnInternalDiameterInMicroM = cardInfo.ColumnInternalDiameterInMicroM;
                cardDetails.SerialNo = cardInfo.SerialNo ?? string.Empty;
                cardDetails.MaxFlowRateAllowedInMicroLpm = cardInfo.MaxFlowRateAllowedInMicroLPM;
                cardDetails.MaxPressureAllowedInBar = cardInfo.MaxPressureAllowedInBar;
                cardDetails.MaxPressureToEjectInBar = cardInfo.MaxPressureToEjectInBar;
                cardDetails.RateOfPressureIncreaseInBarPerMin = cardInfo.RateOfPressureIncreaseInBarPerMin;
                cardDetails.RateOfPressureDecreaseInBarPerMin = cardInfo.RateOfPressureDecreaseInBarPerMin;
                cardDetails.MaxTemperatureAllowedInC = cardInfo.MaxTemperatureAllowedInC;
                cardDetails.MaxVoltageAllowedPositive = cardInfo.MaxVoltageAllowedPositive;
                cardDetails.MaxVoltageAllowedNegative = cardInfo.MaxVoltageAllowedNegative;
                // These three values are the card defaults that StartEmitterOptimization uses when
                // UseDefaults is true.
                cardDetails.OptimizationSettings.FlowRateForOptimizationInMicroLpm = cardInfo.FlowRateForOptimizationInMicroLPM;
                cardDetails.OptimizationSettings.PercentBForOptimization = cardInfo.PercentBForOptimization;
                cardDetails.OptimizationSettings.TemperatureForOptimizationInC = cardInfo.TemperatureForOptimizationInC;
                cardDetails.MaxNoOfInjectionsRecommended = cardInfo.MaxNoOfInjectionsRecommended;
                cardDetails.MaxRecommendedUsageTimeInHours = cardInfo.MaxRecommendedUsageTimeInHours;

                _logger?.LogInformation($"cardInfo.CardType: {cardInfo.CardType}");
                _logger?.LogInformation("cardInfo.ShortDisplayName: " + cardDetails.ShortDisplayName);
                _logger?.LogInformation("cardInfo.Model: " + cardDetails.Model);
                _logger?.LogInformation("cardInfo.DisplayName: " + cardDetails.DisplayName);
                _logger?.LogInformation($"cardInfo.ColumnLengthInCm: {cardDetails.ColumnLengthInCm}");
                _logger?.LogInformation($"cardInfo.ColumnInternalDiameterInMicroM: {cardDetails.ColumnInternalDiameterInMicroM}");
                _logger?.LogInformation("cardInfo.SerialNo: " + cardDetails.SerialNo);
                _logger?.LogInformation($"cardInfo.MaxFlowRateAllowedInMicroLpm: {cardDetails.MaxFlowRateAllowedInMicroLpm}");
                _logger?.LogInformation($"cardInfo.MaxPressureAllowedInBar: {cardDetails.MaxPressureAllowedInBar}");
                _logger?.LogInformation($"cardInfo.MaxPressureToEjectInBar: {cardDetails.MaxPressureToEjectInBar}");
                _logger?.LogInformation($"cardInfo.RateOfPressureIncreaseInBarPerMin: {cardDetails.RateOfPressureIncreaseInBarPerMin}");
                _logger?.LogInformation($"cardInfo.RateOfPressureDecreaseInBarPerMin: {cardDetails.RateOfPressureDecreaseInBarPerMin}");
                _logger?.LogInformation($"cardInfo.MaxTemperatureAllowedInC: {cardDetails.MaxTemperatureAllowedInC}");
                _logger?.LogInformation($"cardInfo.MaxVoltageAllowedPositive: {cardDetails.MaxVoltageAllowedPositive}");
                _logger?.LogInformation($"cardInfo.MaxVoltageAllowedNegative: {cardDetails.MaxVoltageAllowedNegative}");
                _logger?.LogInformation($"cardInfo.FlowRateForOptimizationInMicroLPM: {cardInfo.FlowRateForOptimizationInMicroLPM}");
                _logger?.LogInformation($"cardInfo.PercentBForOptimization: {cardInfo.PercentBForOptimization}");
                _logger?.LogInformation($"cardInfo.TemperatureForOptimizationInC: {cardInfo.TemperatureForOptimizationInC}");
                _logger?.LogInformation($"cardInfo.MaxNoOfInjectionsRecommended: {cardInfo.MaxNoOfInjectionsRecommended}");
                _logger?.LogInformation($"cardInfo.MaxRecommendedUsageTimeInHours: {cardInfo.MaxRecommendedUsageTimeInHours}");
            }

        }

        /// <summary>
        /// Audits the MS module report and publishes a detected event when the MS module is GH, or
        /// a changed event otherwise. Either event is tagged with the top card id and a null
        /// status. The card dictionary is not touched.
        /// </summary>
        private void GhMsModuleInfoResponseHandler(object data, DateTime messageTimeStamp)
        {
            _logger?.LogInformation("GhMsModuleInfoResponseHandler");

            try
            {
                var msModuleInfo = data as GHMSModuleInfo;
                if (msModuleInfo == null)
                {
                    _logger?.LogError("GhMsModuleInfoResponseHandler: data is not of GH MSModuleInfo type");
                    return;
                }
                string message = "GHMsModuleInfoResponse: moduleType =" + msModuleInfo.ModuleType.ToString() +
                    ", isGHModule =" + msModuleInfo.IsGHModule.ToString() + ", modelName =" + msModuleInfo.ModelName;
                _logger?.LogInformation(message);
                _auditTrailManager.LogEventRecordAndCommit(message, string.Empty, string.Empty);
                string cardIdentifier = GhCardDetails.TopCardId;

                if (msModuleInfo.IsGHModule)
                {
                    _ghCardSubject?.RaiseEvent(new GhDeviceSourceDetectedEventArgs(cardIdentifier, null));
                }
                else
                {
                    _ghCardSubject?.RaiseEvent(new GhDeviceSourceChangedEventArgs(cardIdentifier, null));
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError("GhMsModuleInfoResponseHandler error " + ex.Message);
            }
        }

        /// <summary>
        /// Timeout in seconds for the two blocking queries, GetGhConfiguration and
        /// ValidateEquilibrateMethod.
        /// </summary>
        internal double RequestTimeOut { get; set; } = requestTimeOutDefault;

        private const double requestTimeOutDefault = 10; // Unit in second
        private readonly string _requestTimeOutString = string.Empty + requestTimeOutDefault;

        private readonly ISubjectWrapper<GhCardEventArgsBase> _ghCardSubject;
        private readonly IViExtensionProvider _viExtensionProvider;
        private readonly ILogger _logger;
        private readonly IAuditTrailManager _auditTrailManager;
        /// <summary>
        /// Written by the bus handlers and read by the public query methods; its keys are fixed to
        /// top and bottom by the constructor.
        /// </summary>
        private readonly Dictionary<string, GhCardDetails> _ghCardDetailsDict;
        /// <summary>
        /// Holds the last result of a non-cached GetGhConfiguration call. It is null until the
        /// first such call.
        /// </summary>
        private GatesheadConfigurationResponse _cachedGatesheadConfiguration;
        private bool _disposed;
        /// <summary>
        /// Each outgoing request kind sends its own constant id, the same on every call.
        /// </summary>
        private static readonly Guid OptimizationRequestId = new Guid("AAD59765-F97C-442C-B1EC-26D1E81861A4");
        private static readonly Guid GetCardStatusRequestId = new Guid("02E3B942-122F-447A-A367-CE6B6E815336");
        private static readonly Guid GetAllCardStatusRequestId = new Guid("F42331C8-A925-4eb3-A14A-CF61F6A98B76");
        private static readonly Guid GetCardDetailsRequestId = new Guid("C5CA7AED-AC01-4346-AAD8-F0A92DF58884");
        private static readonly Guid GetAllCardDetailsRequestId = new Guid("E45FDA1F-C830-4c58-B5F1-C7E86A951AE3");
        private static readonly Guid GhCardFailureRequestId = new Guid("56BA883E-09B2-4457-A30A-C5376A588414");
        private static readonly Guid OptimizeCancelRequestId = new Guid("252CA05F-6ED9-4184-B164-4B82A9481FA0");
        private static readonly Guid GhInfoRequestId = new Guid("3586DE95-1C47-4E01-8DDB-D7537617A492");

        private static readonly Guid GhValidateMethodforEquilibrateRequestId = new Guid("C5BBE97E-CEA9-4C1B-864C-43EF4B82E8BE");
        private static readonly Guid GhLcStopEquilibrateRequestId = new Guid("0AC5360D-1EA4-44A4-A741-D1840A216EC8");
        private static readonly Guid GhLcEquilibrateRequestId = new Guid("13681BE3-4565-437A-8D43-85CD3922A0CB");

        /// <summary>
        /// With fromCacheDirectly, returns the last result with no bus traffic, or null if none was
        /// ever formed. Otherwise it subscribes a temporary handler, sends the info request and
        /// blocks for up to RequestTimeOut seconds, or until both MS and LC replies are in. Either
        /// way it builds, caches and returns a configuration from whatever arrived. The handler is
        /// removed in finally, even if sending throws.
        /// </summary>
        public GatesheadConfigurationResponse GetGhConfiguration(bool fromCacheDirectly = false)
        {
            _logger?.LogInformation("GetGhConfiguration");

            if (fromCacheDirectly)
            {
                return _cachedGatesheadConfiguration;
            }

            // Signalled by the callback once both replies are stored; it starts unsignalled.
            var autoResetEvent = new AutoResetEvent(false);
            var ghModuleInfoResponses = new GhModuleInfoResponses();

            // Subscribing before the request is raised keeps a reply that comes back at once from
            // being lost.
            _viExtensionProvider.Subscribe<GHModules>("GetModuleInfo",
                (o, time) =>
                {
                    string moduleType = string.Empty;

                    if (o is GHModules modules)
                    {
                        moduleType = modules.ModuleInfo.ModuleType.ToString();
                    }

                    _logger?.LogInformation($"GHModules received - {moduleType}");

                    ghModuleInfoResponses.SetModuleInfo(o, _logger);

                    // Checked after each reply, so a second reply of the same kind does not
                    // release the wait.
                    if (ghModuleInfoResponses.HasBothResponses())
                    {
                        autoResetEvent.Set();
                    }
                });

            try
            {
                var request = new GHInfoRequest
                {
                    RequestID = GhInfoRequestId,
                    DeviceID = ListenerConstants.XCaliburViExtClientId
                };
                _viExtensionProvider.RaiseEvent(request, new List<RecipientType> { RecipientType.GHMgr }, ViExtExchangeType.ExMgrToViExts);

                // A timeout only logs a warning; the result is still formed. For example, if only
                // an MS reply with IsGHModule true arrives, the type is MsModule and AsModuleInfo
                // is null.
                if (!autoResetEvent.WaitOne(TimeSpan.FromSeconds(RequestTimeOut)))
                {
                    _logger?.LogWarning("GetModuleInfo, Timeout... after " + _requestTimeOutString + " seconds");
                }
                
                _cachedGatesheadConfiguration = ghModuleInfoResponses.FormGhConfiguration();
                return _cachedGatesheadConfiguration;
            }
            finally
            {
                _viExtensionProvider.Unsubscribe<GHModules>("GetModuleInfo");
            }
        }

        /// <summary>
        /// Throws ArgumentNullException for a null, empty or whitespace method path. It sends one
        /// validation request and waits for the replies. Both sides start as invalid, so a side
        /// that never answers reports IsValid false. The wait happens before return, and the
        /// returned task is already completed.
        /// </summary>
        public Task<GhMethodValidationResponse> ValidateEquilibrateMethod(string cardId, string method)
        {
            if (string.IsNullOrWhiteSpace(method))
            {
                throw new ArgumentNullException(nameof(method));
            }

            // Goes up once per LC or MS reply, so any two such replies release the wait.
            var responseCount = 0;
            var autoResetEvent = new AutoResetEvent(false);

            var resultResponse = new GhMethodValidationResponse
            {
                LcMethodValidationResponse = new GhLcMethodValidationResponse { IsValid = false },
                MsMethodValidationResponse = new GhMsMethodValidationResponse { IsValid = false }
            };

            _viExtensionProvider.Subscribe<GHValidateMethodforEquilibrateResponse>("ValidateEquilibrateMethodId", (response, messageTimeStamp) =>
            {
                var validationResponse = response as GHValidateMethodforEquilibrateResponse;

                if (validationResponse == null)
                {
                    return;
                }

                var module = validationResponse.ModuleType.ToString();
                Guid requestId = validationResponse.RequestID ?? Guid.Empty;

                _logger?.LogInformation($"ValidateEquilibrateMethod received - {module}, {validationResponse.ModuleType}, {validationResponse.IsValid}, {requestId}");

                // None replies are skipped and not counted. Any other unlisted module value throws
                // ArgumentOutOfRangeException out of the callback to the provider.
                switch (validationResponse.ModuleType)
                {
                    case GHModuleType.LC:
                        resultResponse.LcMethodValidationResponse.IsValid = validationResponse.IsValid;
                        resultResponse.LcMethodValidationResponse.ErrorId = validationResponse.ErrorID;
                        resultResponse.LcMethodValidationResponse.Error = validationResponse.Error;
                        Interlocked.Increment(ref responseCount);
                        break;

                    case GHModuleType.MS:
                        resultResponse.MsMethodValidationResponse.IsValid = validationResponse.IsValid;
                        resultResponse.MsMethodValidationResponse.ErrorId = validationResponse.ErrorID;
                        resultResponse.MsMethodValidationResponse.Error = validationResponse.Error;
                        Interlocked.Increment(ref responseCount);
                        break;

                    case GHModuleType.None:
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }

                // Checked after every reply; a third reply makes the count 3 and does not signal
                // again.
                if (responseCount == 2)
                {
                    autoResetEvent.Set();
                }
            });
            try
            {
                _logger?.LogInformation("RaiseNominalFlowGradientRequest: raise a nominal flow gradient request");

                // Unlike the optimization calls, the id is not checked; anything other than the
                // top id targets Bottom.
                var cardLocation = (cardId == GhCardDetails.TopCardId) ? GHCardLocation.Top : GHCardLocation.Bottom;
                _viExtensionProvider.RaiseEvent(new GHValidateMethodforEquilibrateRequest
                {
                    Location = cardLocation,
                    MethodPath = method,
                    RequestID = GhValidateMethodforEquilibrateRequestId
                },
               new List<RecipientType> { RecipientType.GHMgr }, ViExtExchangeType.ExMgrToViExts);

                // On timeout, the side that did not reply keeps the invalid defaults set above.
                if (!autoResetEvent.WaitOne(TimeSpan.FromSeconds(RequestTimeOut)))
                {
                    _logger?.LogWarning("ValidateEquilibrateMethod, Timeout... after " + _requestTimeOutString + " seconds");
                }

                return Task.FromResult(resultResponse);
            }
            finally
            {
                _viExtensionProvider.Unsubscribe<GHValidateMethodforEquilibrateResponse>("ValidateEquilibrateMethodId");
            }
        }

        /// <summary>
        /// Returns true when the request was raised without an exception, not when equilibration
        /// started. The outcome arrives later as a completed event of type Start from
        /// GhLcEquilibrateResponseHandler. An exception from RaiseEvent is logged and turned into
        /// false.
        /// </summary>
        public Task<bool> StartEquilibration(string cardId, string method)
        {
            try
            {
                _logger?.LogInformation("Start Equilibrate : raise  request");

                // No card-existence check is done here; anything other than the top id targets
                // Bottom.
                var cardLocation = (cardId == GhCardDetails.TopCardId) ? GHCardLocation.Top : GHCardLocation.Bottom;
                _viExtensionProvider.RaiseEvent(new GHLCEquilibrateRequest
                {
                    Location = cardLocation,
                    RequestID = GhLcEquilibrateRequestId,
                    MethodPath = method,
                },
                new List<RecipientType> { RecipientType.GHMgr }, ViExtExchangeType.ExMgrToViExts);
            }
            catch (Exception ex)
            {
                _logger?.LogError("StartEquilibration error " + ex.Message);
                return Task.FromResult(false);
            }

            return Task.FromResult(true);
        }

        /// <summary>
        /// Works like StartEquilibration for the stop request. Its outcome is published later by
        /// GhLcStopEquilibrateResponseHandler with type Stop.
        /// </summary>
        public Task<bool> StopEquilibration(string cardId)
        {
            try
            {
                _logger?.LogInformation("Stop Equilibrate: raise request");

                var cardLocation = (cardId == GhCardDetails.TopCardId) ? GHCardLocation.Top : GHCardLocation.Bottom;
                _viExtensionProvider.RaiseEvent(new GHLCStopEquilibrateRequest
                {
                    Location = cardLocation,
                    RequestID = GhLcStopEquilibrateRequestId
                },
                new List<RecipientType> { RecipientType.GHMgr }, ViExtExchangeType.ExMgrToViExts);
            }
            catch (Exception ex)
            {
                _logger?.LogError("StopEquilibration error " + ex.Message);
                return Task.FromResult(false);
            }

            return Task.FromResult(true);
        }


        /// <summary>
        /// Publishes a completed event for the start request. The card is named by its location
        /// string rather than a card id, and IsDone is the success flag. Start comes from the
        /// static import of EquilibrateRequestType. Data of any other type is ignored.
        /// </summary>
        private void GhLcEquilibrateResponseHandler(object data, DateTime messageTimeStamp)
        {
            _logger?.LogInformation("GhLCEquilibrateResponseHandler");
            try
            {
                if (data is GHLCEquilibrateResponse equilibrateObj)
                {
                    _ghCardSubject?.RaiseEvent(new GhEquilibrateRequestCompletedEventArgs(equilibrateObj.Location.ToString(), equilibrateObj.IsDone, equilibrateObj.Error, equilibrateObj.ErrorID, Start));
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError("GhLCEquilibrateResponseHandler error " + ex.Message);
            }

        }

        /// <summary>
        /// Same as the start handler, but IsStopped is used as the success flag and the request
        /// type is Stop.
        /// </summary>
        private void GhLcStopEquilibrateResponseHandler(object data, DateTime messageTimeStamp)
        {
            _logger?.LogInformation("GhLCStopEquilibrateResponseHandler");

            try
            {
                if (data is GHLCStopEquilibrateResponse stopEquilibrateObj)
                {
                    _ghCardSubject?.RaiseEvent(new GhEquilibrateRequestCompletedEventArgs(stopEquilibrateObj.Location.ToString(), stopEquilibrateObj.IsStopped, stopEquilibrateObj.Error, stopEquilibrateObj.ErrorID, Stop));
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError("GhLCStopEquilibrateResponseHandler error " + ex.Message);
            }
        }

        #region ViEx Requests
        /// <summary>
        /// Runs for each event on the card subject. It acts only when the workflow data is linear,
        /// its current injection supports runtime data, and the event is a card event. The top
        /// card's status goes under "leftCardStatus" and any other card id under "rightCardStatus".
        /// A later event for the same card overwrites the entry.
        /// </summary>
        private void SubjectEventHandler(EventArgs args, IWorkflowControllerData data)
        {
            var controllerData = data as ILinearWorkflowControllerData;

            if (controllerData?.CurrentInjection is ISupportRuntimeData injectionData && args is GhCardEventArgsBase eventArgs)
            {
                // Looked up by the event's card id; an id outside the two fixed keys throws
                // KeyNotFoundException here.
                var cardDetails = _ghCardDetailsDict[eventArgs.CardId];
                if (eventArgs.CardId == GhCardDetails.TopCardId)
                {
                    injectionData.RuntimeData["leftCardStatus"] = cardDetails.Status;
                }
                else
                {
                    injectionData.RuntimeData["rightCardStatus"] = cardDetails.Status;
                }
            }
        }
        #endregion
    }
}
