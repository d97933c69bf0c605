/*
 * Starts the tray application so that only one copy runs at a time, using a named mutex keyed by
 * the assembly's GUID attribute. A second launch asks the running copy over IPC to shut down, then
 * takes over if the mutex is freed in time. Port and service names are set before the Windows
 * Forms message loop starts. Exceptions from that loop are logged instead of ending the process.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Fennedor.Services.Tools.Enums;
using Fennedor.Services.Tools.Helpers;
using Fennedor.Services.Tools.Internal.Common;
using Fennedor.Services.Tools.Internal.ConfigIpc;
using Fennedor.Services.Tools.Settings;
using Fennedor.Services.TrayApp;


namespace Fennedor.Services.TrayApp
{
    public class Program
    {
        [STAThread]
        public static void Main()
        {
            IpcManager.IsIWB = false;
            string appGuid = ((GuidAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(GuidAttribute), true)[0]).Value;

            // The initial ownership request is granted only when createdNew is true, so a later
            // launch must acquire the mutex through WaitOne before it may call ReleaseMutex.
            using (Mutex mutex = new Mutex(true, appGuid, out bool createdNew))
            {
                if (!createdNew)
                {
                    try
                    {
                        IpcManager.TrayApp.SendMessage<bool>(TrayAppEnum.ShutDown, false);
                        Thread.Sleep(300);
                    }
                    catch (Exception)
                    {
                    }
                    try
                    {
                        // After the 300 ms pause, this waits up to 500 ms more for the old copy to
                        // release; otherwise this launch exits.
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
                    TrayAppSettings.IpcPort = TrayAppInfo.PRO.PortNumPRO;
                    TrayAppSettings.ServiceDisplayName = "Fennedor.Services.TrayAppPRO";
                    TrayAppSettings.ServiceName = "Fennedor.Services.TrayAppPRO";

                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new TrayAppContext());
                }
                catch (Exception exc)
                {
                    Logger.TrayApp.LogError(exc, true);
                }
                mutex.ReleaseMutex();
            }
        }
    }
}
