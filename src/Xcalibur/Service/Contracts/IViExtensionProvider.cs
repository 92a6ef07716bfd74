using System;
using System.Collections.Generic;
using Brimerel.Xcalibur.Service.Contracts.Constants;

namespace Brimerel.Xcalibur.Service.Contracts
{
    /// <summary>
    /// The connection to the instrument's VI Extension messaging.
    /// </summary>
    public interface IViExtensionProvider
    {
        /// <summary>
        /// True when the VI Extension client is registered with the messaging.
        /// </summary>
        bool IsViExtensionClientRegistered { get; }

        /// <summary>
        /// Subscribes a handler to the incoming messages of data contract <typeparamref name="T"/>.
        /// </summary>
        void Subscribe<T>(string subscriberId, Action<object, DateTime> action)
            where T : class;

        /// <summary>
        /// Removes the subscriber's handler of data contract <typeparamref name="T"/>.
        /// </summary>
        void Unsubscribe<T>(string subscriberId)
            where T : class;

        /// <summary>
        /// Sends a data contract to the recipients as the exchange type says.
        /// </summary>
        void RaiseEvent<T>(T dataContractToBeSent, List<RecipientType> recipients, ViExtExchangeType exchangeType)
            where T : class;
    }
}
