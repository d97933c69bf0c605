// Stand-in for MahApps.Metro's MetroProgressBar: a plain WPF progress bar (the app shows it while a page loads).
using System.Windows.Controls;

namespace MahApps.Metro.Controls
{
    public class MetroProgressBar : ProgressBar
    {
    }
}
