using System.Reflection;
using System.Runtime.InteropServices;
using Fennedor.Services.Tools.Helpers;

[assembly: AssemblyTitle("Fennedor.Services.TrayAppIWB")]
[assembly: AssemblyDescription("Reactiv IWB tray app")]
[assembly: AssemblyCompany("Fennedor")]
[assembly: AssemblyProduct("Reactiv Suite IWB")]
[assembly: ComVisible(false)]

// Program names its single-instance mutex after this GUID.
[assembly: Guid(TrayAppInfo.IWB.GUID)]

[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
