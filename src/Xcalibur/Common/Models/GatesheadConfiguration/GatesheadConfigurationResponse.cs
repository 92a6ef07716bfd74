using Brimerel.Xcalibur.Common.Models.Configuration;

namespace Brimerel.Xcalibur.Common.Models.GatesheadConfiguration
{
    /// <summary>
    /// Which modules of the system are Gateshead modules.
    /// </summary>
    public enum GhConfigurationType
    {
        Ignore,
        AsModule,
        MsModule,
        AsModuleAndMsModule
    }

    /// <summary>
    /// The Gateshead configuration of the system.
    /// </summary>
    public class GatesheadConfigurationResponse
    {
        public GhConfigurationType GatesheadConfigurationType { get; set; }

        public bool CanLcSupportTandemMode { get; set; }

        public ModuleInfo MsModuleInfo { get; set; }

        public LcModuleInfo AsModuleInfo { get; set; }
    }
}
