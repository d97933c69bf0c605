using System.Linq;
using System.Windows;
using ReactiveUI;
using Fennedor.ViewModels;

namespace Fennedor.Helpers
{
    /// <summary>
    /// Helpers that link view models to the views and windows showing them.
    /// </summary>
    public static class ViewModelHelper
    {
        /// <summary>
        /// A view model goes through a ViewModelViewHost when a contract is given or a view is
        /// registered for it; otherwise a plain ContentControl shows it through data templates.
        /// </summary>
        public static bool NeedsViewModelViewHost(object viewModel, string contractName)
        {
            if (viewModel == null) return false;
            if (!string.IsNullOrEmpty(contractName)) return true;
            return ViewLocator.Current.ResolveView(viewModel) != null;
        }

        /// <summary>
        /// The window showing the view model: a window whose data context it is, a hosted window
        /// hosting it, or the window of any element whose data context it is. Null when none.
        /// </summary>
        public static Window GetOwnerWindow(object ownerViewModel)
        {
            var app = Application.Current;
            if (ownerViewModel == null || app == null) return null;

            var windows = app.Windows.OfType<Window>().ToList();
            var direct = windows.FirstOrDefault(w => ReferenceEquals(w.DataContext, ownerViewModel)
                || (w.DataContext is WindowHostViewModel host && ReferenceEquals(host.ViewModel, ownerViewModel)));
            if (direct != null) return direct;

            foreach (var window in windows)
            {
                var element = window.PreorderVisualTreeTraversal(true)
                    .OfType<FrameworkElement>()
                    .FirstOrDefault(fe => ReferenceEquals(fe.DataContext, ownerViewModel));
                if (element != null) return window;
            }
            return null;
        }
    }
}
