namespace Brimerel.Xcalibur.Common.Models
{
    /// <summary>
    /// The LC side's emitter optimization state of a Gateshead card.
    /// </summary>
    public enum LcOptimizeState
    {
        None,
        InProgress,
        Completed,
        CanceledByTheUser,
        FailedDueToTimeOut,
        FailedDueToMismatch,
        FailedDueToInvalidConfiguration,
        Failed,
        Cancelled
    }

    /// <summary>
    /// The MS side's emitter optimization state of a Gateshead card.
    /// </summary>
    public enum MsOptimizeState
    {
        None,
        InProgress,
        Completed,
        NoCustomModels,
        NoDefaultModels,
        CanceledByTheUser,
        FailedDueToTimeOut,
        FailedDueToMismatch,
        FailedDueToInvalidConfiguration,
        Failed,
        Cancelled
    }
}
