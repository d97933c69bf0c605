/*
 * Declares a two-value enum, Window and Application, carried as the CloseType of crash report
 * parameters.
 */
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System.Windows;

namespace Fennedor.Services {
    public enum CrashReportCloseType {
        Window, Application
    }
}
