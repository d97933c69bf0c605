/*
 * Attached Html property for a WebBrowser. Each time the value changes, the browser is navigated
 * to that markup string. Setting the property on any other kind of element is silently ignored.
 */
using System.Windows;
using System.Windows.Controls;

namespace Fennedor.Reactiv.Controls.Behaviors
{
    public static class BrowserBehavior
    {
        public static readonly DependencyProperty HtmlProperty = DependencyProperty.RegisterAttached(
            "Html",
            typeof(string),
            typeof(BrowserBehavior),
            new FrameworkPropertyMetadata(OnHtmlChanged));

        [AttachedPropertyBrowsableForType(typeof(WebBrowser))]
        public static string GetHtml(WebBrowser d)
        {
            return (string)d.GetValue(HtmlProperty);
        }

        public static void SetHtml(WebBrowser d, string value)
        {
            d.SetValue(HtmlProperty, value);
        }

        static void OnHtmlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            WebBrowser wb = d as WebBrowser;
            if (wb != null)
                wb.NavigateToString(string.IsNullOrEmpty(e.NewValue as string) ? "<html></html>" : (string)e.NewValue);
        }
    }
}
