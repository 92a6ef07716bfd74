// Stand-in for BrimerelFisher.Foundation.Acquisition.PeerType, the kinds of peers on the
// instrument's VI Extension messaging. Only the values the module uses.
namespace BrimerelFisher.Foundation.Acquisition
{
    public enum PeerType
    {
        MsDevice,
        LcDevice,
        GcDevice,
        AsDevice,
        DetectorDevice,
        OtherDevice,
        AllDevices,
        Applications,
        All
    }
}
