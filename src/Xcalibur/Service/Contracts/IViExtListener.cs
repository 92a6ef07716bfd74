namespace Brimerel.Xcalibur.Service.Contracts
{
    /// <summary>
    /// Marks a client that listens to the VI Extension messaging.
    /// </summary>
    public interface IViExtListener
    {
    }
}
