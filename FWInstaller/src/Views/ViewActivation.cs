using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using ReactiveUI;

namespace FWInstaller.Views
{
    /// <summary>
    /// Activates a view's view model while the view is loaded, so the view model's WhenActivated
    /// blocks run when its page is shown and are disposed when it is left.
    /// </summary>
    internal sealed class ViewActivation : IDisposable
    {
        private IDisposable active;
        private FrameworkElement view;

        public void Attach(FrameworkElement element, Func<object> getViewModel)
        {
            view = element;
            element.Loaded += (s, e) =>
            {
                active?.Dispose();
                active = (getViewModel() as IActivatableViewModel)?.Activator?.Activate();
            };
            element.Unloaded += (s, e) =>
            {
                active?.Dispose();
                active = null;
            };
        }

        public void Dispose()
        {
            active?.Dispose();
            active = null;
        }
    }

    /// <summary>Negates a bool binding.</summary>
    public class NotConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool b && b);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool b && b);
    }
}
