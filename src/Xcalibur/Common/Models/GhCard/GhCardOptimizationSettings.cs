/*
 * Holds two sets of emitter optimization targets, the card's own values and the user-defined ones,
 * together with the UseDefaults flag. The class never reads the flag itself; it only stores it for
 * whoever picks a set. The copy constructor copies every property into a new instance, which lets
 * GhCardDetails give each slot settings of its own.
 */
namespace Brimerel.Xcalibur.Common.Models.GhCard
{
    /// <summary>
    /// The emitter optimization settings of a Gateshead card: the card's defaults and the user's own.
    /// </summary>
    public class GhCardOptimizationSettings
    {
        public GhCardOptimizationSettings()
        {
        }

        /// <summary>
        /// A property added to this class needs a line here as well, or a copy keeps it at its
        /// default. A null other throws a NullReferenceException.
        /// </summary>
        public GhCardOptimizationSettings(GhCardOptimizationSettings other)
        {
            UseDefaults = other.UseDefaults;
            FlowRateForOptimizationInMicroLpm = other.FlowRateForOptimizationInMicroLpm;
            PercentBForOptimization = other.PercentBForOptimization;
            TemperatureForOptimizationInC = other.TemperatureForOptimizationInC;
            UserDefinedFlowRateForOptimizationInMicroLpm = other.UserDefinedFlowRateForOptimizationInMicroLpm;
            UserDefinedPercentBForOptimization = other.UserDefinedPercentBForOptimization;
            UserDefinedTemperatureForOptimizationInC = other.UserDefinedTemperatureForOptimizationInC;
        }

        /// <summary>
        /// False on a new instance.
        /// </summary>
        public bool UseDefaults { get; set; }

        public double FlowRateForOptimizationInMicroLpm { get; set; }

        public double PercentBForOptimization { get; set; }

        public double TemperatureForOptimizationInC { get; set; }

        public double UserDefinedFlowRateForOptimizationInMicroLpm { get; set; }

        public double UserDefinedPercentBForOptimization { get; set; }

        public double UserDefinedTemperatureForOptimizationInC { get; set; }
    }
}
