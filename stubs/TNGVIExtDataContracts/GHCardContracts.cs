// Stand-in for the instrument's TNGVIExtDataContracts: the Gateshead card messages.
using System.Collections.Generic;

namespace TNGVIExtDataContracts
{
    public enum GHCardType
    {
        Micro,
        Nano
    }

    public class GHCardInfoRequest : DataContractBase
    {
    }

    public class GHCardInfoResponse : DataContractBase
    {
        public Dictionary<GHCardLocation, GHCardInserted> CardInfo { get; set; }
    }

    public class GHCardInserted : DataContractBase
    {
        public GHCardLocation Location { get; set; }

        public GHCardState CardState { get; set; }

        public GHCardUsageInfo CardUsageInfo { get; set; }

        public GHCardInfo CardInfo { get; set; }
    }

    public class GHCardEjected : DataContractBase
    {
        public GHCardLocation Location { get; set; }

        public bool IsCardEjected { get; set; }
    }

    public class GHCardFailure : DataContractBase
    {
        public GHCardLocation Location { get; set; }

        public string ErrorID { get; set; }

        public string Error { get; set; }
    }

    public class GHCardState
    {
        public bool IsCardInserted { get; set; }

        public bool IsCardActive { get; set; }

        public bool IsCardPositionOptimized { get; set; }

        public string ErrorID { get; set; }

        public string Error { get; set; }
    }

    public class GHCardUsageInfo
    {
        public int NoOfInjectionsPerformed { get; set; }

        public double TotalTimeUsedInMins { get; set; }

        public double MaxPressureObservedInBar { get; set; }

        public double MaxTemperatureObservedInC { get; set; }

        public double MaxFlowRateObservedInMicroLPM { get; set; }
    }

    public class GHCardInfo
    {
        public GHCardType CardType { get; set; }

        public string ShortDisplayName { get; set; }

        public string Model { get; set; }

        public string DisplayName { get; set; }

        public double ColumnLengthInCM { get; set; }

        public double ColumnInternalDiameterInMicroM { get; set; }

        public string SerialNo { get; set; }

        public double MaxFlowRateAllowedInMicroLPM { get; set; }

        public double MaxPressureAllowedInBar { get; set; }

        public double MaxPressureToEjectInBar { get; set; }

        public double RateOfPressureIncreaseInBarPerMin { get; set; }

        public double RateOfPressureDecreaseInBarPerMin { get; set; }

        public double MaxTemperatureAllowedInC { get; set; }

        public double MaxVoltageAllowedPositive { get; set; }

        public double MaxVoltageAllowedNegative { get; set; }

        public double FlowRateForOptimizationInMicroLPM { get; set; }

        public double PercentBForOptimization { get; set; }

        public double TemperatureForOptimizationInC { get; set; }

        public int MaxNoOfInjectionsRecommended { get; set; }

        public double MaxRecommendedUsageTimeInHours { get; set; }
    }

    public class GHCardLocationForMethodValidationRequest : DataContractBase
    {
    }

    public class GHCardLocationForMethodValidationResponse : DataContractBase
    {
    }

    public class GHCurrentCardRequest : DataContractBase
    {
    }

    public class GHCurrentCardResponse : DataContractBase
    {
    }
}
