/*
 * Code-behind for a list of network presentations that sends pointer input on its items to a main
 * menu view model taken from the Splat locator. A left press records touch state and waits up to
 * one second: a short tap starts the presentation behind a busy indicator, while a held press does
 * nothing further here. A right press or an ellipsis click runs the Hold command at once. The
 * handlers share the view model's TouchDown, RightMouseDown and CancelHold flags. Right-button
 * down sets RightMouseDown, so left presses stop early until right-button up clears it.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Splat;
using Fennedor.Reactiv.ViewModels;
using System.Reactive;
using Fennedor.Helpers;
using Fennedor.Reactiv.Resources;
using Fennedor.Reactiv.Models;


namespace Fennedor.Reactiv.Controls.Views.Controls
{
    public partial class NetworkProjectsView : UserControl, IDisposable
    {
        /// <summary>
        /// Released in Dispose(true).
        /// </summary>
        private CompositeDisposable disposables { get; } = new CompositeDisposable();

        /// <summary>
        /// Resolved once, when the view is constructed, and shared by every handler; the handlers
        /// that null-check it do nothing if the locator returned null.
        /// </summary>
        private MainMenuViewModel mainMenuViewModel = Splat.Locator.Current.GetService<MainMenuViewModel>();

        public NetworkProjectsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// ContainerFromItem returns null when the current presentation has no generated container,
        /// and the null-conditional then skips the focus.
        /// </summary>
        private void NetworkPresentations_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ((ListBoxItem)NetworkPresentations.ItemContainerGenerator.ContainerFromItem(mainMenuViewModel.CurrentPresentation))?.Focus();
        }

        /// <summary>
        /// Touch state is recorded before any early return, so the position is updated even when
        /// the right button is down.
        /// </summary>
        private async void ItemMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && mainMenuViewModel != null)
            {
                mainMenuViewModel.TouchDown = true;
                mainMenuViewModel.LastTouchPos = e.GetPosition(this);
                // While the right button is held, a left press only updates the position, so a
                // right-click hold is not also taken as a tap.
                if (mainMenuViewModel.RightMouseDown) return;

                if (fe.DataContext is PresentationModel presentation)
                {
                    // A false result is treated as a tap and starts the presentation below.
                    var wasHeld = await Util.TouchHold(fe, TimeSpan.FromSeconds(1));
                    // CancelHold is consumed here: it is reset so the next press is not cancelled
                    // too, and TouchDown is cleared because this press is abandoned.
                    if (mainMenuViewModel.CancelHold)
                    {
                        mainMenuViewModel.CancelHold = false;
                        mainMenuViewModel.TouchDown = false;
                        return;
                    }

                    if (!wasHeld)
                    {
                        var shellContentViewModel = Splat.Locator.Current.GetService<IShellContentViewModel>();
                        shellContentViewModel.IsBusyProgressText = NonTranslatedStrings.LoadingPresentation;
                        // The busy indicator is queued with this view as its key, and the same key
                        // dequeues it below, also when starting throws.
                        shellContentViewModel.QueueIsBusy(this);
                        await Task.Delay(100);
                        // Starting also requires the Hold command to exist, although only
                        // StartPresentation is executed.
                        if (presentation != null && mainMenuViewModel?.Hold != null)
                        {
                            try
                            {
                                await mainMenuViewModel?.StartPresentation?.Execute(presentation);
                            }
                            catch
                            {
                            }
                        }
                        shellContentViewModel.DeQueueIsBusy(this);

                        shellContentViewModel = null;
                    }

                    presentation = null;

                }
            }
        }

        /// <summary>
        /// A right press runs the hold action at once, without the one-second wait used for left
        /// presses.
        /// </summary>
        private void Grid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            mainMenuViewModel.RightMouseDown = true;
            if (sender is FrameworkElement fe && mainMenuViewModel != null)
            {
                mainMenuViewModel.TouchDown = false;
                mainMenuViewModel.TouchDown = true;
                mainMenuViewModel.LastTouchPos = e.GetPosition(this);
                if (fe.DataContext is PresentationModel presentation)
                {
                    // ReactiveUI's Execute runs the command when subscribed, and the empty error
                    // handler keeps a failure from being rethrown from the subscription.
                    mainMenuViewModel?.Hold?.Execute(presentation).Subscribe(_ => { }, _ => { });
                }

            }
        }

        private void Grid_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            mainMenuViewModel.RightMouseDown = false;
        }

        /// <summary>
        /// Capture Mouse Left tap on Ellipsis which is outside of the For loop so it doesnt bubble up and start the Presentation
        /// </summary>
        private void PresentationEllipsis_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && mainMenuViewModel != null)
            {
                if (fe.DataContext is PresentationModel presentation)
                {
                    // Only the element named NetworkPresentationEllipsis updates
                    // CurrentSignedInUserPresentation; other elements using this handler go
                    // straight to Hold.
                    if(fe.Name == "NetworkPresentationEllipsis")
                    {
                        // Keep the state of the MainMenu CurrentSignedInUserPresentation the same as the for loop                        
                        mainMenuViewModel.CurrentSignedInUserPresentation = presentation;
                    }
                    mainMenuViewModel?.Hold?.Execute(presentation).Subscribe(_ => { }, _ => { });
                }

            }

        }

        /// <summary>
        /// A press on the panel background closes the presentation menu, using the same
        /// empty-handler subscription.
        /// </summary>
        private void NetworkProjectPanel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            mainMenuViewModel.CancelPresentationMenu.Execute().Subscribe(_ => { }, _ => { });
        }


        #region IDisposable Support
        /// <summary>
        /// Makes a second Dispose call do nothing.
        /// </summary>
        private bool disposed = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    disposables.Dispose();
                }
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion IDisposable Support

        /// <summary>
        /// The handler expects a Viewbox as sender. Its width is WorkspaceUIListDefaultSize times
        /// UIScaleFactor, so a size of 200 with a factor of 1.5 gives 300.
        /// </summary>
        private void Viewbox_Loaded(object sender, RoutedEventArgs e)
        {

            Viewbox viewbox = sender as Viewbox;
            PlayerSettings playerSettings = Splat.Locator.Current.GetService<PlayerSettings>();            
            viewbox.Width = Fennedor.Reactiv.Views.MainMenuView.WorkspaceUIListDefaultSize * playerSettings.UIScaleFactor;
        }
    }
}
