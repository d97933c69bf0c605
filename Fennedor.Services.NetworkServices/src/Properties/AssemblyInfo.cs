using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("Reactiv - Network Management Service")]
[assembly: AssemblyProduct("Fennedor.Services.NetworkServices")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
[assembly: ComVisible(false)]
[assembly: Guid("3f7c2a9e-5b1d-4e8a-9c64-0d2e71b4a6f3")]
