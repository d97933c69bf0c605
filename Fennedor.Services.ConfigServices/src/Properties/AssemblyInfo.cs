using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("Fennedor.Services.ConfigServices")]
[assembly: AssemblyProduct("Reactiv - Configuration Service")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
[assembly: ComVisible(false)]
[assembly: Guid("6c0f2f4e-3b57-4b0e-9a52-4f7e1b0c2a11")]
[assembly: InternalsVisibleTo("Fennedor.Services.InstallerExe")]
