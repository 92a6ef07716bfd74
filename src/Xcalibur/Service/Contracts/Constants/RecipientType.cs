namespace Brimerel.Xcalibur.Service.Contracts.Constants
{
    /// <summary>
    /// The recipients of a VI Extension message.
    /// </summary>
    public enum RecipientType
    {
        TNGMassSpec,
        TNGLiquidChrmatography,
        TNGGasChrmatography,
        TNGAutoSampler,
        TNGDetector,
        TNGOtherDevice,
        TNGAllDevices,
        TngApplications,
        TngAll,
        GHMgr
    }
}
