/*
 * Bridges detector-related messages between this service and the VI Extension channel through the
 * injected provider. A nominal flow gradient request first registers a response handler and then
 * broadcasts the request to all recipients. A response that arrives in time has its points pushed
 * to the detector data subject as a NominalFlowGradientEventArgs. The card-location and
 * current-card methods only register caller handlers for incoming requests or send response
 * contracts back. All sending and subscription state lives in the provider, not in this class.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Brimerel.Xcalibur.Common.Models.Detectors.Events;
using Brimerel.Xcalibur.Service.Contracts;
using Brimerel.Xcalibur.Service.Contracts.Constants;
using Brimerel.Xcalibur.Service.Utilities;
using TNGVIExtDataContracts;

namespace Brimerel.Xcalibur.Service.Module.ViExtension.Clients
{
    internal class DetectorViExtClient : IViExtListener, IDisposable, IDetectorDataInfo
    {
        /// <summary>
        /// Every nominal flow gradient request carries this same request ID.
        /// </summary>
        private static readonly Guid GhLcNominalFlowGradientRequestId = new Guid("89F3C34C-8CE1-4CCF-BB96-7A9FCB29EDA8");
        private readonly ISubjectWrapper<DetectorDataEventArgsBase> _detectorDataSubject;
        private readonly IViExtensionProvider _viExtensionProvider;
        private readonly ILogger _logger;
        private bool _disposed;

        public DetectorViExtClient(
            IViExtensionProvider viExtensionProvider,
            ILoggerFactory loggerFactory,
            ISubjectWrapper<DetectorDataEventArgsBase> detectorDataSubject)
        {
            _logger = loggerFactory.CreateLogger(typeof(GatesHeadViExtClient).Namespace);
            _viExtensionProvider = viExtensionProvider;
            _detectorDataSubject = detectorDataSubject;
        }

        /// <summary>
        /// requestTimeout is in seconds and only decides whether a response is forwarded or just
        /// logged, because the handler stays subscribed after it expires. The subscriber ID is a
        /// fixed string, so each call replaces the previous call's handler and only the latest
        /// timeout applies.
        /// </summary>
        public void RaiseNominalFlowGradientRequest(int requestTimeout)
        {
            var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(requestTimeout));
            // Subscribing before raising the request means a response that arrives quickly still
            // finds a handler.
            _viExtensionProvider.Subscribe<GHLCNominalFlowGradientResponse>(
                "RaiseNominalFlowGradientRequest",
                (response, messageTimeStamp) =>
            {
                // A null response yields an empty point list and Guid.Empty, so the event is still
                // raised, with zero points.
                var points = ((GHLCNominalFlowGradientResponse)response)?.Points ?? new List<FlowGradient>();
                var gradientRequestId = ((GHLCNominalFlowGradientResponse)response)?.RequestID ?? Guid.Empty;
                // Example: with requestTimeout 10, a response at 4 s is forwarded and one at 12 s
                // is only logged.
                if (cts.IsCancellationRequested == false)
                {
                    _detectorDataSubject?.RaiseEvent(new NominalFlowGradientEventArgs
                    {
                        Points = points
                    });
                    _logger?.LogInformation($"Received GHLCNominalFlowGradientResponse: # of nominal gradient points {points.Count}, Request ID {gradientRequestId}");
                }
                else
                {
                    _logger?.LogInformation($"RaiseNominalFlowGradientRequest, Timeout... after {requestTimeout} seconds, Request ID {gradientRequestId}");
                }
            });
            _logger?.LogInformation("RaiseNominalFlowGradientRequest: raise a nominal flow gradient request");
            _viExtensionProvider.RaiseEvent(new GHLCNominalFlowGradientRequest { RequestID = GhLcNominalFlowGradientRequestId }, new List<RecipientType>() { RecipientType.TngAll }, ViExtExchangeType.Event);
        }

        /// <summary>
        /// The class's full name is the subscriber ID, so calling this again replaces the earlier
        /// handler rather than adding a second one; SubscribeGhCurrentCardRequest behaves the same
        /// way.
        /// </summary>
        public void SubscribeGhCardLocationForMethodValidationRequest(Action<object, DateTime> ghCardLocationForMethodValidationRequestHandler)
        {
            _viExtensionProvider.Subscribe<GHCardLocationForMethodValidationRequest>(typeof(DetectorViExtClient).FullName, ghCardLocationForMethodValidationRequestHandler);
        }

        public void SubscribeGhCurrentCardRequest(Action<object, DateTime> ghCurrentCardRequestHandler)
        {
            _viExtensionProvider.Subscribe<GHCurrentCardRequest>(typeof(DetectorViExtClient).FullName, ghCurrentCardRequestHandler);
        }

        public void RaiseGhCardLocationForMethodValidationResponse(GHCardLocationForMethodValidationResponse dataContractToBeSent, List<RecipientType> recipients)
        {
            // Sent as a Response exchange, so the provider takes the request ID from the
            // contract's RequestID when it derives from DataContractBase.
            _viExtensionProvider.RaiseEvent(dataContractToBeSent, recipients, ViExtExchangeType.Response);
        }

        public void RaiseGhCurrentCardResponse(GHCurrentCardResponse dataContractToBeSent, List<RecipientType> recipients)
        {
            _viExtensionProvider.RaiseEvent(dataContractToBeSent, recipients, ViExtExchangeType.Response);
        }

        /// <summary>
        /// Only marks the instance disposed; subscriptions made through the provider stay
        /// registered.
        /// </summary>
        public void Dispose()
        {
            if (_disposed == false)
            {
                _disposed = true;
            }
        }
    }
}
