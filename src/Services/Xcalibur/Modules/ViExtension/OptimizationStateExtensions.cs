/*
 * Converts the internal OptimizationState of an emitter optimization into the LcOptimizeState and
 * MsOptimizeState enums through two stateless extension methods, each a single switch. Both fold
 * the transitional states into InProgress, so callers see one busy value until a final outcome is
 * set. The two mappings differ only in the model-related failures, which ToMsOptimizeState keeps
 * and ToLcOptimizeState does not. Any value without a case becomes None.
 */
namespace Brimerel.Xcalibur.Service.Module.ViExtension.Clients
{
    using Brimerel.Xcalibur.Common.Models;

    using TNGVIExtDataContracts;

    internal static class OptimizationStateExtensions
    {
        /// <summary>
        /// Converts OptimizationState to LcOptimizeState
        /// </summary>
        /// <param name="optimizationState">The optimization state to be parsed</param>
        /// <returns>The LcOptimize state</returns>
        public static LcOptimizeState ToLcOptimizeState(this OptimizationState optimizationState)
        {
            switch(optimizationState)
            {
                case OptimizationState.None:
                    return LcOptimizeState.None;

                // OptimizationRequested, InProgress and CancelRequested all report InProgress, so
                // a cancel that was asked for but not yet confirmed still reads as running;
                // CanceledByTheUser appears only once the state is CancelledByUser.
                case OptimizationState.OptimizationRequested:
                case OptimizationState.InProgress:
                case OptimizationState.CancelRequested:
                    return LcOptimizeState.InProgress;

                case OptimizationState.Completed:
                    return LcOptimizeState.Completed;

                case OptimizationState.CancelledByUser:
                    return LcOptimizeState.CanceledByTheUser;

                case OptimizationState.FailedDueToTimeOut:
                    return LcOptimizeState.FailedDueToTimeOut;

                case OptimizationState.FailedDueToMismatch:
                    return LcOptimizeState.FailedDueToMismatch;

                case OptimizationState.FailedDueToInvalidConfiguration:
                    return LcOptimizeState.FailedDueToInvalidConfiguration;

                // Every other value, including FailedDueToNoCustomModels and
                // FailedDueToNoDefaultModels, which have no case in this method, reports None, the
                // same as an optimization that never started.
                default:
                    return LcOptimizeState.None;
            }
        }

        /// <summary>
        /// Converts OptimizationState to MsOptimizeState
        /// </summary>
        /// <param name="optimizationState">The optimization state to be parsed</param>
        /// <returns>The MsOptimize state</returns>
        public static MsOptimizeState ToMsOptimizeState(this OptimizationState optimizationState)
        {
            switch(optimizationState)
            {
                case OptimizationState.None:
                    return MsOptimizeState.None;

                case OptimizationState.OptimizationRequested:
                case OptimizationState.InProgress:
                case OptimizationState.CancelRequested:
                    return MsOptimizeState.InProgress;

                case OptimizationState.Completed:
                    return MsOptimizeState.Completed;

                // Unlike ToLcOptimizeState, the two model failures get their own values here:
                // FailedDueToNoCustomModels gives NoCustomModels, and FailedDueToNoDefaultModels
                // below gives NoDefaultModels.
                case OptimizationState.FailedDueToNoCustomModels:
                    return MsOptimizeState.NoCustomModels;

                case OptimizationState.CancelledByUser:
                    return MsOptimizeState.CanceledByTheUser;

                case OptimizationState.FailedDueToTimeOut:
                    return MsOptimizeState.FailedDueToTimeOut;

                case OptimizationState.FailedDueToMismatch:
                    return MsOptimizeState.FailedDueToMismatch;

                case OptimizationState.FailedDueToInvalidConfiguration:
                    return MsOptimizeState.FailedDueToInvalidConfiguration;

                case OptimizationState.FailedDueToNoDefaultModels:
                    return MsOptimizeState.NoDefaultModels;

                // Values with no case above, such as any added to OptimizationState later, fall
                // back to None.
                default:
                    return MsOptimizeState.None;
            }
        }
    }
}
