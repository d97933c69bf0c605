/*
 * Code-behind for the private presentations list. A quick left press on an item starts that
 * presentation, and a right press or an ellipsis click runs the Hold command. The handlers share
 * the MainMenuViewModel resolved from the Splat locator. The right-button handlers set and clear
 * RightMouseDown, which the left-press handler reads so it can stay out of the way, and both write
 * TouchDown and LastTouchPos. Each start is wrapped in the shell's busy indicator.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading.Tasks;
using Splat;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.Models;
using ReactiveUI;
using Fennedor.Helpers;
using System.Windows;
using Fennedor.Reactiv.Views;

namespace Fennedor.Reactiv.Controls.Views.Controls
{
	public partial class PrivateProjectsView : UserControl, IDisposable
    {
        bool disposed;
        CompositeDisposable disposables { get; } = new CompositeDisposable();
        /// <summary>
        /// Stays set for the whole of one ItemMouseDown run, including its awaits, so presses
        /// arriving in the meantime are ignored; the finally block clears it so a throw cannot
        /// leave it stuck.
        /// </summary>
        bool userClicked = false;
        MainMenuViewModel mainMenuViewModel = Locator.Current.GetService<MainMenuViewModel>();
        public PlayerSettings PlayerSettings { get; } = Locator.Current.GetService<PlayerSettings>();
        /// <summary>
        /// Sum of absolute vertical scroll changes since the last item press.
        /// </summary>
        double totalScrolled = 0;
        public PrivateProjectsView()
		{
			InitializeComponent();
		}

        private void PrivatePresentations_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            (PrivatePresentations.ItemContainerGenerator.ContainerFromItem(mainMenuViewModel.CurrentPresentation) as ListBoxItem)?.Focus();
        }

        async void ItemMouseDown(object sender, MouseButtonEventArgs e)
        {
            totalScrolled = 0;
            if (!userClicked)
                try
                {
                    userClicked = true;
                    if (sender is FrameworkElement e1 && mainMenuViewModel != null)
                    {
                        mainMenuViewModel.TouchDown = true;
                        mainMenuViewModel.LastTouchPos = e.GetPosition(this);
                        Point HoldPos = e.GetPosition(this);
                        if (!mainMenuViewModel.RightMouseDown)
                        {
                            if (e1.DataContext is PresentationModel presentation)
                            {
                                // A press counts as a tap only if the pointer stays within 40
                                // units over these 250 ms. For example, pressing at (100,200) and
                                // being at (110,230) afterwards gives a length of about 31.6, so
                                // the presentation starts; being at (100,250) gives 50, so nothing
                                // starts.
                                await Task.Delay(250);

                                var diff = HoldPos - e.GetPosition(this);
                                if (diff.Length < 40)
                                {
                                    IShellContentViewModel shell = Locator.Current.GetService<IShellContentViewModel>();
                                    shell.IsBusyProgressText = Fennedor.Reactiv.Resources.NonTranslatedStrings.LoadingPresentation;
                                    shell.QueueIsBusy(this, bgOpacity: 0.5);
                                    // The finally block dequeues the indicator whether the start
                                    // succeeds, throws or is swallowed by the empty catch.
                                    try
                                    {
                                        await mainMenuViewModel?.StartPresentation?.Execute(presentation);
                                    }
                                    catch
                                    {
                                    }
                                    finally
                                    {
                                        shell.DeQueueIsBusy(this);
                                    }
                                }
                            }
                        }
                    }
                }
                finally
                {
                    userClicked = false;
                }
        }

        void Grid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // ItemMouseDown starts nothing while this flag is set; the button-up handler clears it
            // again.
            mainMenuViewModel.RightMouseDown = true;

            if (sender is FrameworkElement e1 && mainMenuViewModel != null)
            {
                mainMenuViewModel.TouchDown = false;
                mainMenuViewModel.TouchDown = true;
                mainMenuViewModel.LastTouchPos = e.GetPosition(this);
                if (e1.DataContext is PresentationModel presentation)
                {
                    mainMenuViewModel?.Hold?.Execute(presentation).Subscribe(_ => { }, _ => { });
                }
            }
        }

        void Grid_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            mainMenuViewModel.RightMouseDown = false;
        }

        private void PresentationEllipsis_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement e1 && mainMenuViewModel != null)
            {
                if (e1.DataContext is PresentationModel rightUpPresentation)
                {
                    // Only the element named NetworkPresentationEllipsis records the item as the
                    // signed-in user's presentation, and it does so before Hold is executed.
                    if(e1.Name == "NetworkPresentationEllipsis") 
                        mainMenuViewModel.CurrentSignedInUserPresentation = rightUpPresentation;
                    // The empty handlers subscribe so that the cold command actually runs, and
                    // they keep any error from being rethrown.
                    mainMenuViewModel?.Hold?.Execute(rightUpPresentation).Subscribe(_ => { }, _ => { });
                }
            }
        }

        private void NetworkProjectPanel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            mainMenuViewModel.CancelPresentationMenu.Execute().Subscribe(_ => { }, _ => { });
        }

        /// <summary>
        /// The disposed flag makes repeat calls do nothing, and the CompositeDisposable is released
        /// only when disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                    disposables.Dispose();
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        void Viewbox_Loaded(object sender, RoutedEventArgs e)
        {
            var el = sender as Viewbox;
            var uiModel = Locator.Current.GetService<PlayerSettings>();
            // The width is the default list size multiplied by UIScaleFactor, so a factor of 1.5
            // makes each Viewbox one and a half times the default width.
            el.Width = MainMenuView.WorkspaceUIListDefaultSize * uiModel.UIScaleFactor;
        }

        void PublicWorkspaces_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Math.Abs makes scrolling up and scrolling down both add to the total: changes of +30
            // and -30 give 60.
            totalScrolled += Math.Abs(e.VerticalChange);
        }
    }
}
