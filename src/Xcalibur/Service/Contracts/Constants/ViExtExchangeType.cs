namespace Brimerel.Xcalibur.Service.Contracts.Constants
{
    /// <summary>
    /// How a VI Extension message is sent: as an event, as a response, or to the extension manager.
    /// </summary>
    public enum ViExtExchangeType
    {
        Event,
        Response,
        ExMgrToViExts
    }
}
