/*
 * A WPF control that shows mirrored screen video from its view model in an interop image, and
 * saves the drawn visual as a PNG. When the control activates, it subscribes to the view model's
 * Notify, InitalizeVideo and ReceiveVideo events and hands the view model its ScreenVisual.
 * Deactivation undoes both. On video setup it sizes the image, passes it to the view model, works
 * out an aspect ratio and refires the event. It then draws each frame on the image's dispatcher. A
 * save shows a progress dialog whose session is captured on opening, so it can be closed or
 * switched to an error message.
 */
using System;
using System.Drawing;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using MaterialDesignThemes.Wpf;
using Splat;
using evmenia.managed.sdk;
using Fennedor.Helpers;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Resources.Dialogs;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.ViewModels;
using ReactiveUI;
using System.Reactive.Disposables;
using DependencyProperty = System.Windows.DependencyProperty;
using Point = System.Windows.Point;
using System.Reactive.Linq;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaktionslogik für ScreenMirrorRenderView.xaml
    /// </summary>
    public partial class ScreenMirrorRenderView : UserControl, IViewFor<ScreenMirrorThumbnailViewModel>, IDisposable
    {
        /// <summary>
        /// Guards Dispose so that a second call does nothing.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Holds subscriptions that live as long as the control: the ViewModel-to-DataContext
        /// binding and the activation block. Only Dispose(true) releases them.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();
        /// <summary>
        /// Set by OpenedEventHandler when the save dialog opens and null before that, which is why
        /// every use goes through the null-conditional operator.
        /// </summary>
        private DialogSession session;

        public ScreenMirrorRenderView()
        {
            this.InitializeComponent();
            // Keeps DataContext equal to ViewModel, so XAML bindings follow every change of view
            // model.
            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            this.WhenActivated(d =>
            {
                // Kept in a local so the cleanup below unsubscribes from this same instance, even
                // if ViewModel changes later.
                var vm = ViewModel;
                if (vm != null)
                {

                    vm.Notify += Connection_Notify;
                    vm.InitalizeVideo += Connection_InitalizeVideo;
                    vm.ReceiveVideo += Connection_ReceiveVideo;

                    vm.ScreenVisual = ScreenVisual;
                    var saveInkCommand = this.ViewModel.InkSaveCommand;
                    if (saveInkCommand != null)
                    {
                        // Item2 is the file name and Item1 decides whether a thumbnail replacement
                        // is published. A null tuple or an empty name returns before any dialog is
                        // shown.
                        saveInkCommand.Subscribe(async x =>
                        {
                            if (x is null)
                            {
                                return;
                            }

                            var name = x.Item2;
                            if (string.IsNullOrEmpty(name))
                            {
                                return;
                            }

                            try
                            {
                                // Not awaited, because the MaterialDesign ShowDialog task
                                // completes only when the dialog closes. The save runs while the
                                // dialog is open.
                                _ = DialogHostLocator.GetDialogHost().ShowDialog(new Resources.Dialogs.SaveMessageDialog(), OpenedEventHandler,
                                    ClosedSaveInkProgressDialogEventHandler);
                                await ImageHelper.SaveAsPngAsync(this.ScreenVisual, name);
                                if (x.Item1)
                                {
                                    // The event carries the bare name and the file name, for
                                    // example "board1" and "board1.png".
                                    MessageBus.Current.SendMessage(new Events.ReplaceThumbEvent(name, name + ".png"));
                                }

                                // Closing the dialog runs ClosedSaveInkProgressDialogEventHandler,
                                // which re-enables IO on the view model.
                                session?.Close();
                            }
                            catch
                            {
                                var s = new MessageDialog
                                {
                                    Message = Fennedor.Helpers.LocalizationProviderHelper
                                        .GetLocalizedValue<string>("ErrorWhileSaving")
                                };
                                // On failure the dialog stays open and its content is replaced
                                // with a localized error message.
                                session?.UpdateContent(s);
                            }
                        }).DisposeWith(d);
                    }


                    // Runs on deactivation: it detaches the three handlers and clears
                    // ScreenVisual, so the view model no longer holds this control's visual.
                    Disposable.Create(() =>
                        {
                            vm.ScreenVisual = null;
                            vm.Notify -= Connection_Notify;
                            vm.InitalizeVideo -= Connection_InitalizeVideo;
                            vm.ReceiveVideo -= Connection_ReceiveVideo;

                        })
                        .DisposeWith(d);
                }

                Disposable.Create(() =>
                        {


                        })
                    .DisposeWith(d);


            }).DisposeWith(disposables);
        }

        /// <summary>
        /// Runs whenever the save dialog closes, after success or after the user dismisses the
        /// error, so IO is re-enabled either way.
        /// </summary>
        private void ClosedSaveInkProgressDialogEventHandler(object sender, DialogClosingEventArgs eventArgs)
        {
            if (this.ViewModel!=null)
            {
                this.ViewModel.CanExecuteIO = true;
            }
        }


        public ScreenMirrorThumbnailViewModel ViewModel
        {
            get { return (ScreenMirrorThumbnailViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        /// <summary>
        /// A dependency property, so ViewModel can be set from XAML and watched by WhenAnyValue.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register("ViewModel", typeof(ScreenMirrorThumbnailViewModel), typeof(ScreenMirrorRenderView));

        object IViewFor.ViewModel
        {
            get => ViewModel;
            // Casts directly, so assigning an object of another type throws InvalidCastException.
            set => ViewModel = (ScreenMirrorThumbnailViewModel)value;
        }

        /// <summary>
        /// The window handle exists only once the control is in a window, so the interop owner is
        /// set on load and on the UI thread.
        /// </summary>
        private void Host_Loaded(object sender, RoutedEventArgs e)
        {
            UIThreadHelper.Run(() =>
            {
                this.InteropImage.WindowOwner =
                    new System.Windows.Interop.WindowInteropHelper(Window.GetWindow(this)).Handle;
            });
        }

        private void OpenedEventHandler(object sender, DialogOpenedEventArgs eventargs)
        {
            this.session = eventargs.Session;
        }

        private void Connection_Notify(object sender, ScreenMirrorNotifyEventArgs e)
        {

        }

        /// <summary>
        /// Raised by the view model, possibly off the UI thread, so the image work is marshalled
        /// through the image's dispatcher.
        /// </summary>
        private void Connection_InitalizeVideo(object sender, ScreenMirrorInitalizeVideoEventArgs e)
        {

            var uiElement = InteropImage;
            if (uiElement != null)
            {
                UIThreadHelper.Run(uiElement.Dispatcher, () =>
                {
                    InteropImage.SetPixelSize(e.PixelWidth, e.PixelHeight);
                    this.ViewModel?.SetD3dImage(this.InteropImage);

                    var h = ScreenVisual.ActualHeight;
                    var w = ScreenVisual.ActualWidth;

                    // The ratio is always short side over long side. For example, 1920x1080 gives
                    // 1080/1920 = 0.5625, and 1080x1920 gives the same value.
                    if (e.PixelWidth > e.PixelHeight)
                    {
                        e.PhoneAspect = (double)e.PixelHeight / e.PixelWidth;
                    }
                    else
                    {
                        e.PhoneAspect = (double)e.PixelWidth / e.PixelHeight;
                    }

                    e.ScreenVisual = this.host;
                });
            }

            this.ViewModel?.RefireInitalizeVideo(e);

            // For the ReactivTeam branding, sends one SpeechAlignEvent with the recent alignment
            // for each stage item that is a ScreenMirrorConnectionViewModel on the canvas.
            if (AppInfo.Instance.CurrentAppBranding == AppID.ReactivTeam)
            {
                var settings = Splat.Locator.Current.GetService<PlayerSettings>();
                var items = Splat.Locator.Current.GetService<IShellContentViewModel>().StageViewModel.Items;

                foreach (var item in items)
                {
                    if (!(item is ScreenMirrorConnectionViewModel smVm))
                    {
                        continue;
                    }
                    if (!smVm.IsOnCanvas)
                    {
                        continue;
                    }
                    MessageBus.Current.SendMessage(new SpeechAlignEvent(settings.RecentSpeechAlignment,-1));
                }
            }

        }

        /// <summary>
        /// Frames are dropped when InteropImage is null. Otherwise each surface is rendered on the
        /// image's dispatcher.
        /// </summary>
        private void Connection_ReceiveVideo(object sender, ScreenMirrorReceiveVideoEventArgs e)
        {
            var uiElement = InteropImage;
            if (uiElement is null)
            {
                return;
            }
            UIThreadHelper.Run(uiElement.Dispatcher, () =>
            {
                InteropImage.Render(e.Surface);
            });
        }

        /// <summary>
        /// When called from the finalizer, disposing is false and the managed disposables are left
        /// alone. Only the flag is set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (this.disposables != null && !this.disposables.IsDisposed)
                    {
                        this.disposables.Dispose();
                    }



                }

                disposed = true;
            }
        }

        ~ScreenMirrorRenderView()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Cleanup has already run, so the finalizer is not needed.
            GC.SuppressFinalize(this);
        }
    }
}
