// Stand-in for the instrument's TNGVIExtDataContracts: the Gateshead module information, method
// validation, equilibration and nominal flow gradient messages.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TNGVIExtDataContracts
{
    public enum GHLCType
    {
        Single,
        Tandem
    }

    public enum GHLCModel
    {
        Standard,
        Neo
    }

    public enum GHFlowRegime
    {
        Nano,
        Capillary
    }

    public enum GHInjectionWorkflow
    {
        Direct,
        TrapAndElute
    }

    public class GHInfoRequest : DataContractBase
    {
    }

    [KnownType(typeof(GHLCModuleInfo))]
    [KnownType(typeof(GHMSModuleInfo))]
    public class GHModules : DataContractBase
    {
        public GHModuleInfo ModuleInfo { get; set; }
    }

    public class GHModuleInfo : DataContractBase
    {
        public GHModuleType ModuleType { get; set; }

        public bool IsGHModule { get; set; }

        public string FamilyName { get; set; }

        public string ModelName { get; set; }

        public string SerialNo { get; set; }

        public Version DriverVersion { get; set; }
    }

    public class GHLCModuleInfo : GHModuleInfo
    {
        public GHFlowRegime FlowRegime { get; set; }

        public GHInjectionWorkflow InjectionWorkflow { get; set; }

        public GHLCModel LCModel { get; set; }

        public GHLCType LCType { get; set; }
    }

    public class GHMSModuleInfo : GHModuleInfo
    {
    }

    public class GHValidateMethodforEquilibrateRequest : DataContractBase
    {
        public GHCardLocation Location { get; set; }

        public string MethodPath { get; set; }
    }

    public class GHValidateMethodforEquilibrateResponse : DataContractBase
    {
        public GHModuleType ModuleType { get; set; }

        public bool IsValid { get; set; }

        public string ErrorID { get; set; }

        public string Error { get; set; }
    }

    public class GHLCEquilibrateRequest : DataContractBase
    {
        public GHCardLocation Location { get; set; }

        public string MethodPath { get; set; }
    }

    public class GHLCStopEquilibrateRequest : DataContractBase
    {
        public GHCardLocation Location { get; set; }
    }

    public class GHLCEquilibrateResponse : DataContractBase
    {
        public GHCardLocation Location { get; set; }

        public bool IsDone { get; set; }

        public string ErrorID { get; set; }

        public string Error { get; set; }
    }

    public class GHLCStopEquilibrateResponse : DataContractBase
    {
        public GHCardLocation Location { get; set; }

        public bool IsStopped { get; set; }

        public string ErrorID { get; set; }

        public string Error { get; set; }
    }

    public class GHLCNominalFlowGradientRequest : DataContractBase
    {
    }

    public class GHLCNominalFlowGradientResponse : DataContractBase
    {
        public List<FlowGradient> Points { get; set; }
    }

    public class FlowGradient
    {
    }
}
