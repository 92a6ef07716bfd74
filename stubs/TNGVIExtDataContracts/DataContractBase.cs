// Stand-in for the instrument's TNGVIExtDataContracts: what every VI Extension message carries.
// The contracts are plain classes that DataContractSerializer serializes by their public properties.
using System;

namespace TNGVIExtDataContracts
{
    public abstract class DataContractBase
    {
        public Guid? RequestID { get; set; }

        public Guid DeviceID { get; set; }
    }

    public enum GHCardLocation
    {
        Top,
        Bottom
    }

    public enum GHModuleType
    {
        None,
        LC,
        MS
    }
}
