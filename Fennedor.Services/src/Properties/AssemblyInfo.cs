using System.Runtime.CompilerServices;

// The services, tray apps, installer, the app-side facade and the tests use this library's
// internal IPC, settings, logging and registry types.
[assembly: InternalsVisibleTo("Fennedor.Services.NetworkServices")]
[assembly: InternalsVisibleTo("Fennedor.Services.ConfigServices")]
[assembly: InternalsVisibleTo("Fennedor.Services.TrayApp")]
[assembly: InternalsVisibleTo("Fennedor.Services.TrayAppIWB")]
[assembly: InternalsVisibleTo("Fennedor.Services.TrayAppPRO")]
[assembly: InternalsVisibleTo("Fennedor.Services.TrayAppWALL")]
[assembly: InternalsVisibleTo("Fennedor.Services.WindowsServices")]
[assembly: InternalsVisibleTo("Fennedor.Services.InstallerExe")]
[assembly: InternalsVisibleTo("Fennedor.Tests")]
