/*
 * Keeps message handlers keyed first by the GUID of a data contract type and then by subscriber
 * ID. The provider registers handlers here. For each incoming message it takes a snapshot of the
 * handlers whose type GUID matches the message's DataContractId. Each handler's stored type tells
 * the provider which type to deserialize the body into.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace Brimerel.Xcalibur.Service.Module.ViExtension
{
    internal sealed class Subscription
    {
        internal Subscription(
            string subscriberId,
            Guid dataContractId,
            Action<object, DateTime> action,
            Type msgType)
        {
            SubscriberId = subscriberId;
            DataContractId = dataContractId;
            Handler = action;
            MsgType = msgType;
        }

        public string SubscriberId { get; }

        public Guid DataContractId { get; }

        public Type MsgType { get; }

        /// <summary>
        /// Settable so that a repeat registration by the same subscriber swaps the handler in
        /// place.
        /// </summary>
        public Action<object, DateTime> Handler { get; set; }
    }

    internal sealed class Subscriptions
    {
        private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<string, Subscription>> _allSubscriptions =
            new ConcurrentDictionary<Guid, ConcurrentDictionary<string, Subscription>>();

        private readonly ILogger _logger;

        public Subscriptions(ILogger logger)
        {
            _logger = logger;
        }

        public void Register<T>(string subscriberId, Action<object, DateTime> action)
            where T : class
        {
            var dataContract = typeof(T);
            // This GUID must equal the one the sender's runtime type yields in RaiseEvent, or
            // messages never reach this handler.
            var dataContractGuid = dataContract.GUID;
            if (_allSubscriptions.TryGetValue(dataContractGuid, out var subscriptions))
            {
                // A subscriber has at most one handler per contract type: registering again
                // replaces it instead of adding a second one.
                if (subscriptions.TryGetValue(subscriberId, out var subscription))
                {
                    subscription.Handler = action;
                }
                else
                {
                    var sub = new Subscription(subscriberId, dataContractGuid, action, dataContract);
                    if (!subscriptions.TryAdd(subscriberId, sub))
                    {
                        _logger?.LogError($"Not able to new subscription: {subscriberId} {dataContractGuid}");
                    }
                }
            }
            else
            {
                var dic = new ConcurrentDictionary<string, Subscription>();
                dic.TryAdd(subscriberId, new Subscription(subscriberId, dataContractGuid, action, dataContract));
                _allSubscriptions.TryAdd(dataContractGuid, dic);
            }
        }

        /// <summary>
        /// Removing an unknown subscriber or type does nothing; a type's inner dictionary stays in
        /// place even when it has been emptied.
        /// </summary>
        public void UnRegister<T>(string subscriberId)
            where T : class
        {
            var dataContract = typeof(T);
            var dataContractGuid = dataContract.GUID;
            if (_allSubscriptions.TryGetValue(dataContractGuid, out var subscriptions))
            {
                subscriptions.TryRemove(subscriberId, out _);
            }
        }

        public Subscription[] GetTheLatestSubscriptions(Guid dataContractId)
        {
            // Returns a copy, so handlers added or removed during a broadcast do not affect it; an
            // unknown ID yields an empty array.
            return _allSubscriptions.TryGetValue(dataContractId, out var subscriptions) ? subscriptions.Values.ToArray() : Array.Empty<Subscription>();
        }

        public void Clear()
        {
            foreach (var subscription in _allSubscriptions)
            {
                subscription.Value.Clear();
            }

            _allSubscriptions.Clear();
        }
    }
}
