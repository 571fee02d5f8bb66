using System.Reflection;

[assembly: AssemblyTitle("Hangfire.Pro")]
[assembly: AssemblyProduct("Hangfire.Pro")]
[assembly: AssemblyDescription("")]
#if DEBUG
[assembly: AssemblyConfiguration("Debug")]
#else
[assembly: AssemblyConfiguration("Release")]
#endif
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]

[assembly: AssemblyVersion("3.0.5.0")]
