using System.Threading.Tasks;
using Splat;
using Fennedor.Helpers;

namespace Fennedor.Services
{
    /// <summary>
    /// Shows a standard message box (text, caption, button set, image) on the window's DialogHost
    /// and returns the button chosen. Boxes are queued, so one waits until the previous one has
    /// closed. isModal is passed on as the box's flag for buttons with check/close icons.
    /// </summary>
    public interface IStandardMessageBoxService
    {
        /// <summary>Caption of boxes shown without one (null caption).</summary>
        string DefaultCaption { get; set; }

        Task<StandardMessageBoxResult> ShowMessageBoxAsync(string messageBoxText, string caption = null, StandardMessageBoxButton button = StandardMessageBoxButton.OK, StandardMessageBoxImage icon = StandardMessageBoxImage.None, StandardMessageBoxResult defaultResult = StandardMessageBoxResult.None, bool isModal = false);

        Task<StandardMessageBoxResult> ShowMessageBoxAsync(string messageBoxText, StandardMessageBoxButton button, StandardMessageBoxImage icon = StandardMessageBoxImage.None, bool isModal = false);

        Task<StandardMessageBoxResult> ShowMessageBoxAsync(string messageBoxText, string caption, StandardMessageBoxButton button, StandardMessageBoxImage icon, bool isModal);

        Task<StandardMessageBoxResult> ShowMessageBoxAsync(string messageBoxText, string caption, StandardMessageBoxButton button, bool isModal);

        Task<StandardMessageBoxResult> ShowMessageBoxAsync(string messageBoxText, string caption, bool isModal);

        Task<StandardMessageBoxResult> ShowMessageBoxAsync(string messageBoxText, bool isModal);

        /// <summary>
        /// Blocks until the box is closed; on the UI thread the wait keeps the dispatcher running.
        /// </summary>
        StandardMessageBoxResult ShowMessageBox(string messageBoxText, StandardMessageBoxButton button, StandardMessageBoxImage icon = StandardMessageBoxImage.None, bool isModal = false);
    }

    public class StandardMessageBoxService : IStandardMessageBoxService
    {
        public string DefaultCaption { get; set; }

        public Task<StandardMessageBoxResult> ShowMessageBoxAsync(string messageBoxText, string caption = null, StandardMessageBoxButton button = StandardMessageBoxButton.OK, StandardMessageBoxImage icon = StandardMessageBoxImage.None, StandardMessageBoxResult defaultResult = StandardMessageBoxResult.None, bool isModal = false)
        {
            return Task.Run(() =>
            {
                var ds = Locator.Current.GetService<IDialogHostRequestService>();
                using (var request = new StandardMessageBoxServiceRequest(messageBoxText, caption ?? DefaultCaption, button, icon, defaultResult, isModal))
                {
                    ds.StartRequest(request);
                    return request.GetResult();
                }
            });
        }

        public Task<StandardMessageBoxResult> ShowMessageBoxAsync(string messageBoxText, StandardMessageBoxButton button, StandardMessageBoxImage icon = StandardMessageBoxImage.None, bool isModal = false)
            => ShowMessageBoxAsync(messageBoxText, null, button, icon, StandardMessageBoxResult.None, isModal);

        public Task<StandardMessageBoxResult> ShowMessageBoxAsync(string messageBoxText, string caption, StandardMessageBoxButton button, StandardMessageBoxImage icon, bool isModal)
            => ShowMessageBoxAsync(messageBoxText, caption, button, icon, StandardMessageBoxResult.None, isModal);

        public Task<StandardMessageBoxResult> ShowMessageBoxAsync(string messageBoxText, string caption, StandardMessageBoxButton button, bool isModal)
            => ShowMessageBoxAsync(messageBoxText, caption, button, StandardMessageBoxImage.None, StandardMessageBoxResult.None, isModal);

        public Task<StandardMessageBoxResult> ShowMessageBoxAsync(string messageBoxText, string caption, bool isModal)
            => ShowMessageBoxAsync(messageBoxText, caption, StandardMessageBoxButton.OK, StandardMessageBoxImage.None, StandardMessageBoxResult.None, isModal);

        public Task<StandardMessageBoxResult> ShowMessageBoxAsync(string messageBoxText, bool isModal)
            => ShowMessageBoxAsync(messageBoxText, null, StandardMessageBoxButton.OK, StandardMessageBoxImage.None, StandardMessageBoxResult.None, isModal);

        public StandardMessageBoxResult ShowMessageBox(string messageBoxText, StandardMessageBoxButton button, StandardMessageBoxImage icon = StandardMessageBoxImage.None, bool isModal = false)
            => ASyncHelper.ToSyncFunc<string, StandardMessageBoxButton, StandardMessageBoxImage, bool, StandardMessageBoxResult>(
                (text, b, i, m) => ShowMessageBoxAsync(text, b, i, m), messageBoxText, button, icon, isModal);
    }

    /// <summary>
    /// Shows a message box with up to four captioned buttons (null captions are left out) on the
    /// window's DialogHost and returns which button was chosen.
    /// </summary>
    public interface ICustomMessageBoxService
    {
        Task<CustomMessageBoxResult> ShowMessageBoxAsync(string messageBoxText, string caption, string buttonText1, string buttonText2, string buttonText3 = null, string buttonText4 = null, CustomMessageBoxImage icon = CustomMessageBoxImage.None, CustomMessageBoxResult defaultResult = CustomMessageBoxResult.None);
    }

    public class CustomMessageBoxService : ICustomMessageBoxService
    {
        public Task<CustomMessageBoxResult> ShowMessageBoxAsync(string messageBoxText, string caption, string buttonText1, string buttonText2, string buttonText3 = null, string buttonText4 = null, CustomMessageBoxImage icon = CustomMessageBoxImage.None, CustomMessageBoxResult defaultResult = CustomMessageBoxResult.None)
        {
            return Task.Run(() =>
            {
                var ds = Locator.Current.GetService<IDialogHostRequestService>();
                using (var request = new CustomMessageBoxServiceRequest(messageBoxText, caption, buttonText1, buttonText2, buttonText3, buttonText4, icon, defaultResult))
                {
                    ds.StartRequest(request);
                    return request.GetResult();
                }
            });
        }
    }
}
