using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("PribeTix")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyCompany("Priteren")]
[assembly: AssemblyProduct("PribeTix")]
[assembly: AssemblyCopyright("Copyright © Priteren")]
[assembly: ComVisible(false)]
[assembly: AssemblyVersion("3.5.0.0")]
[assembly: AssemblyFileVersion("3.5.0.0")]
[assembly: InternalsVisibleTo("Priteren.Tests")]
