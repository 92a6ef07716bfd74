// Stand-in for the instrument's TNGVIExtDataContracts: emitter optimization and LC stabilization messages.
namespace TNGVIExtDataContracts
{
    public enum OptimizationState
    {
        None,
        OptimizationRequested,
        InProgress,
        CancelRequested,
        Completed,
        CancelledByUser,
        FailedDueToTimeOut,
        FailedDueToMismatch,
        FailedDueToInvalidConfiguration,
        FailedDueToNoCustomModels,
        FailedDueToNoDefaultModels
    }

    public class GHOptimizePositionRequest : DataContractBase
    {
        public GHCardLocation Location { get; set; }

        public bool UseDefaults { get; set; }

        public double FlowRateInMicroLPM { get; set; }

        public double PercentB { get; set; }

        public double TemperatureInC { get; set; }
    }

    public class GHOptimizePositionCancelRequest : DataContractBase
    {
        public GHCardLocation Location { get; set; }
    }

    public class GHLCOptimizationState : DataContractBase
    {
        public GHCardLocation Location { get; set; }

        public OptimizationState State { get; set; }
    }

    public class GHMSOptimizationState : DataContractBase
    {
        public GHCardLocation Location { get; set; }

        public OptimizationState State { get; set; }
    }

    public class GHCardPositionOptimized : DataContractBase
    {
        public GHCardLocation Location { get; set; }

        public bool IsCardPositionOptimized { get; set; }

        public bool IsCancelled { get; set; }

        public string ErrorID { get; set; }

        public string Error { get; set; }

        public OptimizationState? StateBeforeError { get; set; }
    }

    public class GHLCStabilizedResponse : DataContractBase
    {
        public GHCardLocation Location { get; set; }

        public bool IsStabilized { get; set; }

        public bool IsCancelled { get; set; }

        public string ErrorID { get; set; }

        public string Error { get; set; }
    }
}
