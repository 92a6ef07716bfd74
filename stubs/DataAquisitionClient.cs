// Stand-in for BrimerelFisher.Foundation.Acquisition.DataAquisitionClient, the connection to the
// instrument's VI Extension messaging server, which can't be had here. It is an in-process
// message bus: every client created in the process registers with it, and a message one client
// sends reaches, on a pool thread, the other registered clients it is addressed to. It answers
// nothing by itself: the instrument side is another client in the same process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BrimerelFisher.Foundation.Enterprise.Client;

namespace BrimerelFisher.Foundation.Acquisition
{
    public sealed class DataAquisitionClient : IDisposable
    {
        private static readonly PeerType[] Devices =
        {
            PeerType.MsDevice, PeerType.LcDevice, PeerType.GcDevice, PeerType.AsDevice, PeerType.DetectorDevice, PeerType.OtherDevice
        };

        private static readonly List<DataAquisitionClient> Registered = new List<DataAquisitionClient>();

        private readonly PeerType _peerType;

        public DataAquisitionClient(PeerType peerType)
        {
            _peerType = peerType;
            lock (Registered)
            {
                Registered.Add(this);
            }
        }

        /// <summary>
        /// An event message from another peer: the sender's peer type and the message.
        /// </summary>
        public event Action<string, VIExtensionMessage> EventReceived;

        /// <summary>
        /// A response from another peer: the sender's peer type, the request id and the message.
        /// </summary>
        public event Action<string, Guid, VIExtensionMessage> ResponseReceived;

        public bool IsRegistered()
        {
            lock (Registered)
            {
                return Registered.Contains(this);
            }
        }

        public void SendEvent(List<PeerType> recipients, VIExtensionMessage msg)
        {
            foreach (var client in Recipients(recipients))
            {
                ThreadPool.QueueUserWorkItem(_ => client.EventReceived?.Invoke(_peerType.ToString(), msg));
            }
        }

        public void SendResponse(List<PeerType> recipients, Guid requestId, VIExtensionMessage msg)
        {
            foreach (var client in Recipients(recipients))
            {
                ThreadPool.QueueUserWorkItem(_ => client.ResponseReceived?.Invoke(_peerType.ToString(), requestId, msg));
            }
        }

        /// <summary>
        /// Sends a message to the extension manager, which hands it on to every other peer.
        /// </summary>
        public void SendToExtensionManager(VIExtensionMessage msg)
        {
            SendEvent(new List<PeerType> { PeerType.All }, msg);
        }

        public void Dispose()
        {
            lock (Registered)
            {
                Registered.Remove(this);
            }
        }

        private List<DataAquisitionClient> Recipients(List<PeerType> recipients)
        {
            if (!IsRegistered())
            {
                throw new InvalidOperationException("The data acquisition client is not registered.");
            }

            lock (Registered)
            {
                return Registered.Where(c => c != this && IsAddressedTo(recipients, c._peerType)).ToList();
            }
        }

        private static bool IsAddressedTo(List<PeerType> recipients, PeerType peerType)
        {
            return recipients.Contains(PeerType.All) || recipients.Contains(peerType) ||
                (recipients.Contains(PeerType.AllDevices) && Devices.Contains(peerType));
        }
    }
}
