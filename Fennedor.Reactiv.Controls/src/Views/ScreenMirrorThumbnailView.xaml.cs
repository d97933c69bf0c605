/*
 * Code-behind for a WPF user control that shows one screen-mirror connection as a thumbnail and
 * binds its view model as the DataContext. A click on the item's ellipsis makes that media item
 * the library's single held item. The delete handler asks for confirmation, sends remove events
 * for matching mirror items on the stage, the scribble sheet and the library, then disconnects the
 * device. On activation, and only for a suite license, it subscribes to the ink-save command: this
 * snapshots the grid to PNG behind a progress dialog whose session is captured by
 * OpenedEventHandler and later closed or replaced with an error.
 */
using MaterialDesignThemes.Wpf;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Controls;
using Fennedor.Helpers;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Resources.Dialogs;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Services;
using Fennedor.Views;
using System.Threading.Tasks;
using System.Windows;
using Fennedor.Reactiv.Services.Licensing;
using Fennedor.Reactiv.Services;
using Splat;
using System.Windows.Controls.Primitives;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for ScreenMirrorThumbnailView.xaml
    /// </summary>
    /// 
    public partial class ScreenMirrorThumbnailView : UserControl, IViewFor<ScreenMirrorThumbnailViewModel>, IDisposable
    {
        /// <summary>
        /// ViewModel is a dependency property, so WPF bindings and ReactiveUI's WhenAnyValue both
        /// see changes to it.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty
          .Register("ViewModel", typeof(ScreenMirrorThumbnailViewModel), typeof(ScreenMirrorThumbnailView));

        /// <summary>
        /// Holds only the subscriptions made in the constructor; Dispose(true) releases them once,
        /// and the activation subscriptions are tied to the activation scope instead.
        /// </summary>
        private readonly CompositeDisposable disposables = new CompositeDisposable();

        #region Overrides

        public ScreenMirrorThumbnailView()
        {
            InitializeComponent();

            // Copies every ViewModel change, including null, into DataContext, so XAML bindings
            // follow whichever view model is assigned.
            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            // OnActivated runs on each activation, and whatever it adds to its CompositeDisposable
            // is disposed on deactivation.
            this.WhenActivated(OnActivated)
           .DisposeWith(disposables);
        }

        /// <summary>
        /// Runs when the save-progress dialog closes and turns IO back on, alongside the finally
        /// block of the save subscription.
        /// </summary>
        private void ClosedSaveInkProgressDialogEventHandler(object sender, DialogClosingEventArgs eventArgs)
        {
            if (this.ViewModel != null) this.ViewModel.CanExecuteIO = true;

        }
        public ScreenMirrorThumbnailViewModel ViewModel
        {
            get { return ((ScreenMirrorThumbnailViewModel)GetValue(ViewModelProperty)); }
            set { SetValue(ViewModelProperty, value); }
        }

        /// <summary>
        /// Non-generic IViewFor access; assigning an object of another type throws
        /// InvalidCastException from the cast.
        /// </summary>
        object IViewFor.ViewModel { get => ViewModel; set => ViewModel = (ScreenMirrorThumbnailViewModel)value; }

        #endregion

        /// <summary>
        /// Last dialog session reported by OpenedEventHandler; the ink-save subscription closes it
        /// on success or swaps in an error message on failure.
        /// </summary>
        private DialogSession session;
        private void OpenedEventHandler(object sender, DialogOpenedEventArgs eventargs)
        {
            session = eventargs.Session;
        }

        /// <summary>
        /// Takes the MediaItemViewModel from the clicked element's DataContext and makes it the
        /// library's held item, clearing IsHeld and IsBeingHeld on the previous one.
        /// </summary>
        private void ItemEllipsis_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is FrameworkElement fwe)
            {
                if (fwe.DataContext is MediaItemViewModel mivm)
                {
                    // This flag is set as soon as a MediaItemViewModel is found, even if the view
                    // model or current library checks below fail.
                    Fennedor.Reactiv.Controls.LibraryDragDrop.LibraryLockDelta = true;
                    var libraryVM = AppInfo.Instance.CurrentLibraryVM;
                    if (this.ViewModel != null && mivm != null && libraryVM != null)
                    {
                        if (libraryVM.CurrentHeldMediaItem != null)
                        {
                            libraryVM.CurrentHeldMediaItem.IsHeld = false;
                            libraryVM.CurrentHeldMediaItem.IsBeingHeld = false;
                        }
                        mivm.IsHeld = true;
                        libraryVM.CurrentHeldMediaItem = mivm;
                    }
                }
            }
        }
        /// <summary>
        /// Runs under the active user's impersonation: it disables the enclosing device tab, asks
        /// for confirmation, and after OK removes matching items and disconnects, then re-enables
        /// the tab whether the user confirmed or cancelled.
        /// </summary>
        private async void DeleteScreenMirrorItem(object sender, System.Windows.RoutedEventArgs e)
        {
            await AppInfo.Instance.ActiveUser.Impersonate(async () =>
            {
                var screenMirrorSvc = Splat.Locator.Current.GetService<IScreenMirrorService>();

                e.Handled = true;

                FrameworkElement fe = sender as FrameworkElement;
                if (fe != null && screenMirrorSvc != null)
                {
                    // The tab stays disabled while the popup is open and during the disconnect
                    // delays, so the user cannot act on the same device again in the meantime.
                    var libraryDeviceTabView = Fennedor.Helpers.Util.GetVisualAncestor<LibraryDeviceTabView>(fe);
                    if (libraryDeviceTabView != null)
                        libraryDeviceTabView.IsEnabled = false;
                    var messageBox = new PopupMessageBox
                    {
                        Title = LocalizationProviderHelper.GetLocalizedValue<string>("Remove"),
                        Text = LocalizationProviderHelper.GetLocalizedValue<string>("AreYouSure"),
                        MessageBoxButtons = StandardMessageBoxButton.OKCancel,
                        ImageKind = StandardMessageBoxImage.Question,
                        Placement = PlacementMode.Top,
                        PlacementTarget = fe,
                        UseButtonIcons = true
                    };
                    var messageBoxResult = await messageBox.ShowAsync();

                    // Both OK and Yes count as confirmation, although the box offers only OK and
                    // Cancel.
                    if (messageBoxResult == StandardMessageBoxResult.OK || messageBoxResult == StandardMessageBoxResult.Yes)
                    {
                        var shellVm = Splat.Locator.Current.GetService<IShellContentViewModel>();
                        if (shellVm != null)
                        {
                            if (!string.IsNullOrWhiteSpace(ViewModel?.ConnectionId))
                            {
                                // A set, so an item instance found in more than one collection
                                // produces just one remove event.
                                HashSet<MediaItemViewModel> mediaItemsToRemove = new HashSet<MediaItemViewModel>();

                                // Handle removing from stage and scribble
                                var stageMediaItems = shellVm.StageViewModel?.Items;
                                if (stageMediaItems != null)
                                    foreach (var mediaItem in stageMediaItems)
                                    {
                                        // ConnectionId is compared ignoring case, so "AB12"
                                        // matches "ab12".
                                        if (mediaItem is ScreenMirrorConnectionViewModel mirrorItem && string.Equals(mirrorItem.ConnectionId, ViewModel.ConnectionId, StringComparison.OrdinalIgnoreCase))
                                        {
                                            mediaItemsToRemove.Add(mediaItem);
                                        }
                                    }

                                var scribbleMediaItems = shellVm.ScribbleViewModel?.CurrentScribbleSheetViewModel?.Items;
                                if (scribbleMediaItems != null)
                                    foreach (var mediaItem in scribbleMediaItems)
                                    {
                                        if (mediaItem is ScreenMirrorConnectionViewModel mirrorItem && string.Equals(mirrorItem.ConnectionId, ViewModel.ConnectionId, StringComparison.OrdinalIgnoreCase))
                                        {
                                            mediaItemsToRemove.Add(mediaItem);
                                        }
                                    }

                                // Handle removing from library
                                var shellMediaItems = shellVm.Items;
                                if (shellMediaItems != null)
                                    foreach (var mediaItem in shellMediaItems)
                                    {
                                        if (mediaItem is ScreenMirrorConnectionViewModel mirrorItem && string.Equals(mirrorItem.ConnectionId, ViewModel.ConnectionId, StringComparison.OrdinalIgnoreCase))
                                        {
                                            mediaItemsToRemove.Add(mediaItem);
                                        }
                                    }


                                // Remove events are sent only after all three scans finish, so any
                                // handler that removes an item does not change a collection that
                                // is still being enumerated here.
                                foreach (var mediaItem in mediaItemsToRemove)
                                {
                                    MessageBus.Current.SendMessage(new RemoveMediaItemEvent(mediaItem));
                                }
                            }
                        }

                        // The disconnect runs on every confirmation, even when the shell view
                        // model is missing or ConnectionId is blank; Dante waits 500 ms here plus
                        // 500 ms after, so the tab is re-enabled about one second later.
                        if (ViewModel.ConnectionType == ScreenMirrorConnectionType.Dante)
                        {
                            // There is a race condition between audio recording not properly stopping and the disconnect.
                            await Task.Delay(500);
                        }
                        screenMirrorSvc.DisconnectDevice(ViewModel.ConnectionId, ViewModel.ConnectionType);
                        // Fixed pause after the disconnect request and before the tab is
                        // re-enabled.
                        await Task.Delay(500);
                    }
                    if (libraryDeviceTabView != null)
                        libraryDeviceTabView.IsEnabled = true;
                }
            });
        }

        #region IDisposable

        private bool disposed;
        /// <summary>
        /// Standard dispose pattern: only the managed subscriptions are released, and only on the
        /// disposing path; the disposed flag makes repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
                if (disposables != null && !disposables.IsDisposed)
                    disposables.Dispose();

            disposed = true;
        }

        /// <summary>
        /// The finalizer path only marks the object disposed and does not touch managed
        /// subscriptions.
        /// </summary>
        ~ScreenMirrorThumbnailView()
        {
            Dispose(false);
        }

        /// Release all resources used by this object.
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        private void OnActivated(CompositeDisposable d)
        {
            // Ink-save wiring and the IsInkSaveSupported flag depend on CanRunSuite; without it
            // the view model's command has no subscriber from this view.
            var licensingService = Splat.Locator.Current.GetService<LicensingService>();

            // Determine if Ink Saving support should be show per license level
            if (licensingService.CanRunSuite)
            {
                if (this.ViewModel?.InkSaveCommand != null)
                {
                    // Each emission is a tuple of overwrite flag and file name; a null tuple or an
                    // empty name is ignored, so no dialog opens.
                    this.ViewModel.InkSaveCommand.Subscribe(async x =>
                    {
                        if (x == null) return;

                        var overwrite = x.Item1;
                        var name = x.Item2;

                        if (string.IsNullOrEmpty(name)) return;

                        var dialog = new SaveMessageDialog();

                        try
                        {
                            // The dialog task is discarded on purpose so the save runs while the
                            // dialog is shown; the two handlers record its session and restore
                            // CanExecuteIO when it closes.
                            _ = DialogHostLocator.GetDialogHost().ShowDialog(dialog, OpenedEventHandler, ClosedSaveInkProgressDialogEventHandler);
                            // Renders TheGrid to a PNG named from name.
                            await ImageHelper.SaveAsPngAsync(this.TheGrid, name, 0);

                            if (overwrite)
                            {
                                // Only an overwrite publishes the thumbnail replacement, for
                                // example name "Sheet1" gives "Sheet1.png".
                                MessageBus.Current.SendMessage(new ReplaceThumbEvent(name, $"{name}.png"));
                            }

                            // alert of sucess
                            session?.Close();
                        }
                        catch
                        {
                            // alert of failure
                            var errorDialog = new MessageDialog() { Message = LocalizationProviderHelper.GetLocalizedValue<string>("ErrorWhileSaving") };
                            // On any exception the open dialog shows the localized error instead
                            // of closing, leaving the user to dismiss it.
                            session?.UpdateContent(errorDialog);
                        }
                        finally
                        {
                            // Runs after success or failure, so IO is re-enabled even if the
                            // dialog never reaches its closed handler.
                            if (this.ViewModel != null) this.ViewModel.CanExecuteIO = true;
                        }
                    })
                   .DisposeWith(d);
                }

                // Set only under the suite license, so annotations advertise ink saving only when
                // the save subscription above exists.
                if (this.ViewModel?.AnnotationViewModel != null)
                {
                    this.ViewModel.AnnotationViewModel.IsInkSaveSupported = true;
                }
            }

            // Adds an empty cleanup action to the activation scope, so nothing extra happens on
            // deactivation.
            Disposable.Create(() =>
            {
            })
            .DisposeWith(d);
        }
    }
}
