/*
 * Holds everything known about one card slot: its fixed card data and limits, usage counters and
 * observed maxima, plus a status and a settings object that each slot owns alone. The copy
 * constructor and Reset both go through CopyFrom, which builds new status and settings objects
 * rather than sharing the source's, so changing a copy never reaches the original. Reset copies
 * from a fresh instance made with the current location, which clears every other field to its
 * default.
 */
namespace Brimerel.Xcalibur.Common.Models.GhCard
{
    /// <summary>
    /// A Gateshead card slot: the card's information, usage, optimization settings and status.
    /// </summary>
    public class GhCardDetails
    {
        /// <summary>
        /// Ids of the two card slots, kept as strings.
        /// </summary>
        public const string TopCardId = "1";
        public const string BottomCardId = "2";

        public enum GhCardType
        {
            Micro,
            Nano
        }

        /// <summary>
        /// A slot with no card: the status holds only the location, with every flag false and every
        /// state at None; the settings and all numbers are zero, and CardType is Micro, the enum's
        /// first member.
        /// </summary>
        public GhCardDetails(string location)
        {
            Status = new GhCardStatus { Location = location };
            OptimizationSettings = new GhCardOptimizationSettings();
        }

        /// <summary>
        /// Deep copy: the status and settings become new objects. A null other throws a
        /// NullReferenceException when CopyFrom reads its Status.
        /// </summary>
        public GhCardDetails(GhCardDetails other)
        {
            CopyFrom(other);
        }

        /// <summary>
        /// Only the constructors, Reset and CopyFrom replace this object; callers change the status
        /// through its own members.
        /// </summary>
        public GhCardStatus Status { get; private set; }

        public GhCardOptimizationSettings OptimizationSettings { get; private set; }

        public GhCardType CardType { get; set; }

        public string ShortDisplayName { get; set; }

        public string Model { get; set; }

        public string DisplayName { get; set; }

        public string SerialNo { get; set; }

        public double ColumnLengthInCm { get; set; }

        public double ColumnInternalDiameterInMicroM { get; set; }

        public double MaxFlowRateAllowedInMicroLpm { get; set; }

        public double MaxPressureAllowedInBar { get; set; }

        public double MaxPressureToEjectInBar { get; set; }

        public double RateOfPressureIncreaseInBarPerMin { get; set; }

        public double RateOfPressureDecreaseInBarPerMin { get; set; }

        public double MaxTemperatureAllowedInC { get; set; }

        public double MaxVoltageAllowedPositive { get; set; }

        public double MaxVoltageAllowedNegative { get; set; }

        public int MaxNoOfInjectionsRecommended { get; set; }

        public double MaxRecommendedUsageTimeInHours { get; set; }

        public int NoOfInjectionsPerformed { get; set; }

        public double TotalTimeUsedInMins { get; set; }

        public double MaxPressureObservedInBar { get; set; }

        public double MaxTemperatureObservedInC { get; set; }

        public double MaxFlowRateObservedInMicroLPM { get; set; }

        /// <summary>
        /// Returns the slot to its defaults with no card inserted; the location stays.
        /// </summary>
        public void Reset()
        {
            // For example, slot "2" with a card inserted and 40 injections performed comes back
            // with location "2", IsCardInserted false and NoOfInjectionsPerformed 0. Status and
            // OptimizationSettings are new objects afterwards, so references taken before Reset
            // keep the old values.
            CopyFrom(new GhCardDetails(Status.Location));
        }

        /// <summary>
        /// Copies field by field, so a property added to this class needs a line here too, or
        /// copies and Reset leave it unchanged.
        /// </summary>
        private void CopyFrom(GhCardDetails other)
        {
            // New objects, so two details never share mutable status or settings.
            Status = new GhCardStatus(other.Status);
            OptimizationSettings = new GhCardOptimizationSettings(other.OptimizationSettings);
            CardType = other.CardType;
            ShortDisplayName = other.ShortDisplayName;
            Model = other.Model;
            DisplayName = other.DisplayName;
            SerialNo = other.SerialNo;
            ColumnLengthInCm = other.ColumnLengthInCm;
            ColumnInternalDiameterInMicroM = other.ColumnInternalDiameterInMicroM;
            MaxFlowRateAllowedInMicroLpm = other.MaxFlowRateAllowedInMicroLpm;
            MaxPressureAllowedInBar = other.MaxPressureAllowedInBar;
            MaxPressureToEjectInBar = other.MaxPressureToEjectInBar;
            RateOfPressureIncreaseInBarPerMin = other.RateOfPressureIncreaseInBarPerMin;
            RateOfPressureDecreaseInBarPerMin = other.RateOfPressureDecreaseInBarPerMin;
            MaxTemperatureAllowedInC = other.MaxTemperatureAllowedInC;
            MaxVoltageAllowedPositive = other.MaxVoltageAllowedPositive;
            MaxVoltageAllowedNegative = other.MaxVoltageAllowedNegative;
            MaxNoOfInjectionsRecommended = other.MaxNoOfInjectionsRecommended;
            MaxRecommendedUsageTimeInHours = other.MaxRecommendedUsageTimeInHours;
            NoOfInjectionsPerformed = other.NoOfInjectionsPerformed;
            TotalTimeUsedInMins = other.TotalTimeUsedInMins;
            MaxPressureObservedInBar = other.MaxPressureObservedInBar;
            MaxTemperatureObservedInC = other.MaxTemperatureObservedInC;
            MaxFlowRateObservedInMicroLPM = other.MaxFlowRateObservedInMicroLPM;
        }
    }
}
