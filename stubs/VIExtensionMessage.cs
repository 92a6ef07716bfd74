// Stand-in for BrimerelFisher.Foundation.Enterprise.Client.VIExtensionMessage, the envelope of
// one message on the VI Extension messaging: a serialized data contract and its type's GUID.
using System;

namespace BrimerelFisher.Foundation.Enterprise.Client
{
    public class VIExtensionMessage
    {
        public Guid DataContractId { get; set; }

        public string MessageBody { get; set; }

        public DateTime DateTime { get; set; }
    }
}
