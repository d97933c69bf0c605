using System.Reflection;
using System.Runtime.InteropServices;
using Fennedor.Services.Tools.Helpers;

[assembly: AssemblyTitle("Fennedor.Services.TrayAppPRO")]
[assembly: AssemblyDescription("Reactiv PRO tray app")]
[assembly: AssemblyCompany("Fennedor")]
[assembly: AssemblyProduct("Reactiv Suite PRO")]
[assembly: ComVisible(false)]

// Program names its single-instance mutex after this GUID.
[assembly: Guid(TrayAppInfo.PRO.GUID)]

[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
