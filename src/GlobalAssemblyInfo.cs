using System.Reflection;

[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
[assembly: AssemblyInformationalVersion("1.0.0.0")]
[assembly: AssemblyProduct("Xcalibur")]
[assembly: AssemblyCompany("Example Instruments Inc.")]
[assembly: AssemblyCopyright("Copyright (c) 2019 Example Instruments Inc.")]
[assembly: AssemblyTrademark("Xcalibur")]
