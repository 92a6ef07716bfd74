namespace Brimerel.Xcalibur.Common.Models.Configuration
{
    /// <summary>
    /// Information on a Gateshead module.
    /// </summary>
    public class ModuleInfo
    {
        public string FamilyName { get; set; }

        public string ModelName { get; set; }

        public string DriverVersion { get; set; }
    }

    /// <summary>
    /// Information on the LC module of a Gateshead system.
    /// </summary>
    public class LcModuleInfo : ModuleInfo
    {
        public string LcModel { get; set; }

        public string FlowRegime { get; set; }

        public string LcType { get; set; }

        public string InjectionWorkflow { get; set; }
    }
}
