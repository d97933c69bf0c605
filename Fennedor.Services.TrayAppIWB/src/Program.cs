using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Fennedor.Services.Tools.Enums;
using Fennedor.Services.Tools.Helpers;
using Fennedor.Services.Tools.Internal.Common;
using Fennedor.Services.Tools.Internal.ConfigIpc;
using Fennedor.Services.Tools.Settings;

namespace Fennedor.Services.TrayApp
{
	public class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		public static void Main()
		{
			IpcManager.IsIWB = true;

			var appGuid = ((GuidAttribute)typeof(Program).Assembly.GetCustomAttributes(typeof(GuidAttribute), true)[0]).Value;

			// The mutex is named by the assembly's GUID attribute, so every launch of this build
			// shares it; firstInstance is false when another process already created it.
			using (Mutex mutex = new Mutex(true, appGuid, out bool firstInstance))
			{
				if (!firstInstance)
				{
					try
					{
						IpcManager.TrayApp.SendMessage(TrayAppEnum.ShowSettings, false);

						Thread.Sleep(300);
					}
					catch (Exception)
					{
					}

					try
					{
						// Waiting here lets this launch continue only if the other copy releases
						// the mutex within 500 ms; otherwise, or when that copy ended without
						// releasing it, it quits after asking that copy to show settings.
						if (!mutex.WaitOne(500))
						{
							return;
						}
					}
					catch
					{
						return;
					}
				}

				try
				{
					// Settings must be set before the tray context is created, which may read
					// them.
					TrayAppSettings.IpcPort = TrayAppInfo.IWB.PortNumIWB;
					TrayAppSettings.ServiceDisplayName = "Fennedor.Services.TrayAppIWB";
					TrayAppSettings.ServiceName = "Fennedor.Services.TrayAppIWB";

					Application.EnableVisualStyles();
					Application.SetCompatibleTextRenderingDefault(false);
					Application.Run(new TrayAppContext());
				}
				catch (Exception ex)
				{
					Logger.TrayApp.LogError(ex, true);
				}
			}
		}
	}
}
