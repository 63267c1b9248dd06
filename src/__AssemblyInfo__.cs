using System;
using System.Reflection;
[assembly: System.Runtime.Versioning.TargetFrameworkAttribute(".NETFramework,Version=v4.8.1", FrameworkDisplayName = ".NET Framework 4.8.1")]
[assembly: System.Reflection.AssemblyCompanyAttribute("Miberia")]
[assembly: System.Reflection.AssemblyConfigurationAttribute("Release")]
[assembly: System.Reflection.AssemblyFileVersionAttribute("0.0.0.0")]
[assembly: System.Reflection.AssemblyInformationalVersionAttribute("0.0.0")]
[assembly: System.Reflection.AssemblyProductAttribute("VeldeVel")]
[assembly: System.Reflection.AssemblyTitleAttribute("VeldeVel")]
[assembly: System.Reflection.AssemblyVersionAttribute("0.0.0.0")]
