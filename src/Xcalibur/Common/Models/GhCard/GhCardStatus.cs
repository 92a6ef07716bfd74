/*
 * Mutable record of one card slot's state: whether a card is there and active, the LC and MS
 * optimization states with their previous values, the cancel flags, and an error id and text for
 * each side. The copy constructor copies all seventeen properties, so each GhCardDetails owns a
 * separate status. IsOptimizationRequested can change only through SetOptimizationRequested, while
 * every other property has a public setter.
 */
namespace Brimerel.Xcalibur.Common.Models.GhCard
{
    /// <summary>
    /// The state of a Gateshead card: presence, optimization and errors.
    /// </summary>
    public class GhCardStatus
    {
        public GhCardStatus()
        {
        }

        /// <summary>
        /// Also copies IsOptimizationRequested; its private setter can be used here because other
        /// is the same class. A null other throws a NullReferenceException.
        /// </summary>
        public GhCardStatus(GhCardStatus other)
        {
            Location = other.Location;
            IsCardInserted = other.IsCardInserted;
            IsCardActive = other.IsCardActive;
            IsOptimized = other.IsOptimized;
            IsOptimizationRequested = other.IsOptimizationRequested;
            LcOptimizeState = other.LcOptimizeState;
            PreviousLcOptimizeState = other.PreviousLcOptimizeState;
            MsOptimizeState = other.MsOptimizeState;
            PreviousMsOptimizeState = other.PreviousMsOptimizeState;
            MsStateBeforeError = other.MsStateBeforeError;
            LcIsStabilized = other.LcIsStabilized;
            LcIsCancelled = other.LcIsCancelled;
            MsIsCancelled = other.MsIsCancelled;
            LcErrorId = other.LcErrorId;
            LcError = other.LcError;
            MsErrorId = other.MsErrorId;
            MsError = other.MsError;
        }

        public string Location { get; set; }

        public bool IsCardInserted { get; set; }

        public bool IsCardActive { get; set; }

        public bool IsOptimized { get; set; }

        /// <summary>
        /// True from an emitter optimization request until its result arrives.
        /// </summary>
        public bool IsOptimizationRequested { get; private set; }

        /// <summary>
        /// None on a new status, since None is the enum's first member.
        /// </summary>
        public LcOptimizeState LcOptimizeState { get; set; }

        public LcOptimizeState PreviousLcOptimizeState { get; set; }

        public MsOptimizeState MsOptimizeState { get; set; }

        public MsOptimizeState PreviousMsOptimizeState { get; set; }

        /// <summary>
        /// Unlike the other state properties this one is nullable, so null on a new status differs
        /// from the None state.
        /// </summary>
        public MsOptimizeState? MsStateBeforeError { get; set; }

        public bool LcIsStabilized { get; set; }

        public bool LcIsCancelled { get; set; }

        public bool MsIsCancelled { get; set; }

        public string LcErrorId { get; set; }

        public string LcError { get; set; }

        public string MsErrorId { get; set; }

        public string MsError { get; set; }

        /// <summary>
        /// The only way to set IsOptimizationRequested after construction.
        /// </summary>
        public void SetOptimizationRequested(bool isRequested)
        {
            IsOptimizationRequested = isRequested;
        }
    }
}
