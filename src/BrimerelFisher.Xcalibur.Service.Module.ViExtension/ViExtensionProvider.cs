/*
 * Owns the single connection to the VI Extension data acquisition client and routes messages in
 * both directions. Start creates the client in the background, hooks its event and response
 * callbacks, then polls until it is registered; failures are only logged. Outgoing contracts are
 * serialized to XML, tagged with their type GUID and sent as an event, a response or an
 * extension-manager message. Incoming messages of either kind go, in parallel and within a time
 * limit, to every subscription for their type GUID, and each handler gets its own deserialized
 * copy.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Retry;
using BrimerelFisher.Foundation.Acquisition;
using BrimerelFisher.Foundation.Enterprise.Client;
using Brimerel.Xcalibur.Service.Contracts;
using Brimerel.Xcalibur.Service.Contracts.Constants;
using TNGVIExtDataContracts;

namespace Brimerel.Xcalibur.Service.Module.ViExtension
{
    [ExcludeFromCodeCoverage]
    public class ViExtensionProvider : IViExtensionProvider, IDisposable, IStartable
    {
        /// <summary>
        /// Read by ParallelBroadcast as minutes, so this is a five-minute limit.
        /// </summary>
        private const int BroadcastTimeout = 5;
        private readonly Subscriptions _subscriptions;
        private readonly ILogger _logger;
        /// <summary>
        /// Null until InitializeViExtClient has created it, so sends made before then fail inside
        /// RaiseEvent and are logged and rethrown.
        /// </summary>
        private DataAquisitionClient _viExtClient;
        private bool _isDisposed;

        private AsyncRetryPolicy<bool> _asyncRetryCheckViClientRegisteredPolicy;
        private AsyncRetryPolicy<DataAquisitionClient> _asyncRetryCreateViClientPolicy;

        public ViExtensionProvider(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory?.CreateLogger(typeof(ViExtensionProvider).Namespace);
            _subscriptions = new Subscriptions(_logger);
            CreatePollyPolicy();
        }

        public bool IsViExtensionClientRegistered => _viExtClient?.IsRegistered() ?? false;

        public void Subscribe<T>(string subscriberId, Action<object, DateTime> action)
            where T : class
        {
            // Only the handler is checked here; a null subscriber ID reaches ConcurrentDictionary,
            // which rejects null keys.
            EnsureNotNull(action);
            _subscriptions.Register<T>(subscriberId, action);
        }

        public void Unsubscribe<T>(string subscriberId)
            where T : class
        {
            EnsureNotNull(subscriberId);
            _subscriptions.UnRegister<T>(subscriberId);
        }

        public void RaiseEvent<T>(T dataContractToBeSent, List<RecipientType> recipients, ViExtExchangeType exchangeType)
            where T : class
        {
            Exception exceptionOccured = null;
            EnsureNotNull(dataContractToBeSent);
            try
            {
                var message = new VIExtensionMessage
                {
                    DataContractId = dataContractToBeSent.GetType().GUID,
                    MessageBody = DataSerializer.ToXml(dataContractToBeSent),
                    DateTime = DateTime.Now
                };

                // Response goes to the converted recipients with the request ID, ExMgrToViExts
                // goes to the extension manager and ignores recipients, and any other value is
                // sent as an event to the recipients.
                switch (exchangeType)
                {
                    case ViExtExchangeType.Response:
                        // Contracts that do not derive from DataContractBase are answered with
                        // Guid.Empty as the request ID.
                        var requestId = (dataContractToBeSent as DataContractBase)?.RequestID ?? Guid.Empty;
                        _viExtClient.SendResponse(recipients.ConvertTo(), requestId, message);
                        break;
                    case ViExtExchangeType.ExMgrToViExts:
                        _viExtClient.SendToExtensionManager(message);
                        break;
                    default:
                        _viExtClient.SendEvent(recipients.ConvertTo(), message);
                        break;
                }
            }
            catch (Exception exc)
            {
                _logger?.LogError($"RaiseEvent {typeof(T).Name} failed: {exc.Message}");
                exceptionOccured = exc;
            }

            // The error has already been logged with the contract type's name and is thrown again
            // to the caller.
            if (exceptionOccured != null)
            {
                throw exceptionOccured;
            }
        }

        public void Dispose()
        {
            if (_isDisposed == false)
            {
                try
                {
                    // The flag is set first so that a later call does nothing even if the disposal
                    // below throws; such errors are logged, not thrown.
                    _isDisposed = true;
                    _viExtClient?.Dispose();
                    Clear();
                }
                catch (Exception exc)
                {
                    _logger?.LogError(exc.Message);
                }
            }
        }

        private async Task InitializeViExtClient()
        {
            try
            {
                // Creation is tried at most twice, two seconds apart; the handlers are attached
                // only once a client exists.
                _viExtClient = await _asyncRetryCreateViClientPolicy
                    .ExecuteAsync(() => Task.FromResult(new DataAquisitionClient(PeerType.Applications))).ConfigureAwait(false);
                _viExtClient.EventReceived += MsgHandlerEventRaised;
                _viExtClient.ResponseReceived += MsgHandlerResponseRaised;

                // Polls IsRegistered once a second for up to 61 tries; a result still false is
                // just logged, and a final exception ends in the catch below.
                var isRegistered = await _asyncRetryCheckViClientRegisteredPolicy
                    .ExecuteAsync(() => Task.FromResult(_viExtClient.IsRegistered())).ConfigureAwait(false);
                _logger?.LogInformation($"The VI Extension client is registered: {isRegistered}");
            }
            catch (Exception exc)
            {
                _logger?.LogError($"The VI Extension client could not be initialized: {exc.Message}");
            }
        }

        private void CreatePollyPolicy()
        {
            _asyncRetryCheckViClientRegisteredPolicy = Policy
                .Handle<Exception>()
                .OrResult<bool>(isRegistered => isRegistered == false)
                .WaitAndRetryAsync(
                    60,
                    pauseBetweenRetry => TimeSpan.FromSeconds(1),
                    (result, timespan, retryCount, context) =>
                    {
                        // Logs on every fifth retry, so there are at most 12 progress lines over
                        // the 60 retries.
                        if (retryCount % 5 == 0)
                        {
                            _logger?.LogInformation($"Polly: The VI Extension client is still registering... [{result.Exception?.Message}]");
                        }
                    });

            _asyncRetryCreateViClientPolicy = Policy
                .Handle<Exception>()
                .OrResult<DataAquisitionClient>(client => client == null)
                .WaitAndRetryAsync(
                    1,
                    pauseBetweenRetry => TimeSpan.FromSeconds(2),
                    (result, timespan, retryCount, context) =>
                    {
                        _logger?.LogInformation($"Polly: Create Data Acquisition Client failed. [{result.Exception?.Message}]");
                    });
        }

        private void MsgHandlerResponseRaised(string peerType, Guid requestId, VIExtensionMessage msg)
        {
            _logger?.LogInformation($"Response from {peerType} to request {requestId}");
            // The request ID is only logged; responses are routed by type GUID exactly like
            // events.
            MsgHandlerEventRaised(peerType, msg);
        }

        private void MsgHandlerEventRaised(string peerType, VIExtensionMessage msg)
        {
            try
            {
                // Blocks the callback until all handlers finish or the limit passes; broadcast
                // errors are logged here and not returned to the client.
                ParallelBroadcast(_subscriptions.GetTheLatestSubscriptions(msg.DataContractId), msg, BroadcastTimeout, _logger).GetAwaiter().GetResult();
            }
            catch (Exception exc)
            {
                _logger?.LogError($"Message from {peerType} not handed on: {exc.Message}");
            }
        }

        private static async Task ParallelBroadcast(Subscription[] clients, VIExtensionMessage msg, int timeout, ILogger logger)
        {
            var exceptions = new ConcurrentQueue<Exception>();
            // A timeout of 0 means the token never cancels on its own.
            var tokenSource = timeout == 0 ? new CancellationTokenSource() : new CancellationTokenSource(TimeSpan.FromMinutes(timeout));
            var options = new ParallelOptions { CancellationToken = tokenSource.Token };
            var token = options.CancellationToken;

            try
            {
                await Task.Run(() =>
                {
                    Parallel.ForEach(
                        clients,
                        options,
                        c =>
                        {
                            try
                            {
                                // A blank body skips the handler; otherwise the body is
                                // deserialized anew into each subscription's MsgType, so handlers
                                // never share one object.
                                if (!string.IsNullOrWhiteSpace(msg.MessageBody))
                                {
                                    Process(DataSerializer.FromXml(msg.MessageBody, c.MsgType), token, c, msg.DateTime);
                                }
                            }
                            catch (Exception exc)
                            {
                                // Collecting each handler's error lets the remaining handlers keep
                                // running.
                                exceptions.Enqueue(exc);
                            }
                        });
                }, token).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (OperationCanceledException oe)
            {
                // On timeout Parallel.ForEach stops starting handlers and throws; handlers already
                // running are not interrupted.
                exceptions.Enqueue(oe);
            }
            catch (Exception e)
            {
                exceptions.Enqueue(e);
            }
            finally
            {
                tokenSource.Dispose();
            }

            if (exceptions.Count > 0)
            {
                // All collected errors, a timeout included, are logged with their full inner
                // chains and thrown together.
                var ae = new AggregateException(exceptions);
                foreach (var e in ae.InnerExceptions)
                {
                    logger?.LogError($"{e.GetType().Name}:\n   {e.ToMessageAndCompleteStacktrace()}");
                }

                throw ae;
            }
        }

        private static void Process(object data, CancellationToken token, Subscription c, DateTime msgDateTime)
        {
            if (token.IsCancellationRequested == false)
            {
                c.Handler.Invoke(data, msgDateTime);
            }
        }

        private void Clear()
        {
            _subscriptions.Clear();
        }

        private void EnsureNotNull(object obj)
        {
            if (obj == null)
            {
                _logger?.LogError("obj cannot be NULL");
                throw new NullReferenceException(nameof(obj));
            }
        }

        private void EnsureNotNull(string obj)
        {
            if (string.IsNullOrWhiteSpace(obj))
            {
                _logger?.LogError("obj cannot be NULL");
                throw new NullReferenceException(nameof(obj));
            }
        }

        /// <summary>
        /// async void: Autofac's call returns before initialization finishes, and
        /// InitializeViExtClient catches its own exceptions.
        /// </summary>
        public async void Start()
        {
            await InitializeViExtClient().ConfigureAwait(false);
        }
    }
}
