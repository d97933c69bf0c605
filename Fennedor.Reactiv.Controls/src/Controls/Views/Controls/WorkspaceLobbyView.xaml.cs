/*
 * Code-behind for a WPF control that lists presentations and marketplace samples and passes mouse
 * input on them to a shared MainMenuViewModel taken from Splat's Locator. Left-button down/up
 * pairs on items go to SelectedItemDoubleClickManager, which is initialized on Loaded and cleaned
 * up on Unloaded. When it reports a double click, HandleDoubleClick either starts a presentation
 * under a busy indicator or runs a marketplace download. Right presses and ellipsis clicks store
 * the clicked element in a static field and execute Hold, and that stored element anchors the
 * delete-confirmation popup registered in the constructor.
 */
using System;
using System.Reactive.Disposables;
using Fennedor.Reactiv.Resources;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Helpers;
using Fennedor.Input;
using Splat;
using System.Reactive.Linq;
using System.Windows;
using System.Collections.Generic;
using System.ComponentModel;
using Fennedor.Reactiv.Models;
using System.Windows.Controls;
using Fennedor.Services;
using ReactiveUI;
using Fennedor.Views;
using Windows.System;
using System.Windows.Input;
using System.Windows.Interop;

namespace Fennedor.Reactiv.Controls.Views.Controls {
    /// <summary>
    /// Interaction logic for WorkspaceLobbyView.xaml
    /// </summary>
    public partial class WorkspaceLobbyView : IDisposable {
        /// <summary>
        /// Holds the ConfirmDeleteWorkspace handler registration, so Dispose(bool) unregisters that
        /// handler by disposing this collection.
        /// </summary>
        private CompositeDisposable disposables { get; } = new CompositeDisposable();
        /// <summary>
        /// Resolved once, when the instance is created, because the constructor body uses it
        /// straight away to register the delete-confirmation handler.
        /// </summary>
        private MainMenuViewModel mainMenuViewModel = Locator.Current.GetService<MainMenuViewModel>();
        /// <summary>
        /// Static, so it is shared by every instance: whichever view last handled a right press or
        /// an ellipsis click sets it, any instance's delete prompt is placed against it, and
        /// disposing any instance clears it for all.
        /// </summary>
        private static UIElement? LastSelectedWorkspaceEditBtn = null;
        /// <summary>
        /// Lets Dispose(bool) run its cleanup only once, however many times Dispose is called.
        /// </summary>
        private bool disposed = default;
        private PlayerSettings playerSettings;

        public WorkspaceLobbyView() {
            InitializeComponent();
            Loaded += WorkspaceLobbyView_Loaded;
            Unloaded += WorkspaceLobbyView_Unloaded;
            // The view model receives true only when the popup returns Yes; any other result sets
            // false, so the interaction always gets an output once the popup closes.
            mainMenuViewModel.ConfirmDeleteWorkspace.RegisterHandler(async interaction => {
                // Reads the shared element when the interaction fires, not when the handler is
                // registered; if no element has been recorded yet, PlacementTarget is null.
                UIElement? Placement = LastSelectedWorkspaceEditBtn;
                PopupMessageBox msgBox = new PopupMessageBox {
                    Title = LocalizationProviderHelper.GetLocalizedValue<string>("AreYouSure"),
                    Text = LocalizationProviderHelper.GetLocalizedValue<string>("ThisWillRemoveFromReactiv"),
                    UseButtonIcons = true,
                    MessageBoxButtons = StandardMessageBoxButton.YesNo,
                    Placement = System.Windows.Controls.Primitives.PlacementMode.Center,
                    PlacementTarget = Placement
                };
                if (await msgBox.ShowAsync() == StandardMessageBoxResult.Yes) {
                    interaction.SetOutput(true);
                } else {
                    interaction.SetOutput(false);
                }
            }).DisposeWith(disposables);
        }

        public static readonly DependencyProperty ShowHelpVideoBtnProperty =
            DependencyProperty.Register(nameof(ShowHelpVideoBtn), typeof(bool), typeof(WorkspaceLobbyView), new PropertyMetadata(true));

        public bool ShowHelpVideoBtn {
            get { return (bool)GetValue(ShowHelpVideoBtnProperty); }
            set { SetValue(ShowHelpVideoBtnProperty, value); }
        }

        #region Command

        public static readonly DependencyProperty StartCommandProperty =
            DependencyProperty.Register(nameof(StartCommand), typeof(ICommand), typeof(WorkspaceLobbyView), new PropertyMetadata(null));

        public ICommand StartCommand {
            get { return (ICommand)GetValue(StartCommandProperty); }
            set { SetValue(StartCommandProperty, value); }
        }

        #endregion Command
        #region StartButtonText

        public static readonly DependencyProperty StartButtonTextProperty =
            DependencyProperty.Register(nameof(StartButtonText), typeof(string), typeof(WorkspaceLobbyView), new PropertyMetadata(string.Empty));

        public string StartButtonText {
            get { return (string)GetValue(StartButtonTextProperty); }
            set { SetValue(StartButtonTextProperty, value); }
        }

        #endregion StartButtonText
        #region IsMarketplace

        public static readonly DependencyProperty IsMarketplaceProperty =
            DependencyProperty.Register(nameof(IsMarketplace), typeof(bool), typeof(WorkspaceLobbyView), new PropertyMetadata(false));

        public bool IsMarketplace {
            get { return (bool)GetValue(IsMarketplaceProperty); }
            set { SetValue(IsMarketplaceProperty, value); }
        }

        #endregion IsMarketplace

        #region ToggleWorkspaceArea

        public static readonly DependencyProperty ToggleWorkspaceAreaProperty =
            DependencyProperty.Register(nameof(ToggleWorkspaceArea), typeof(bool), typeof(WorkspaceLobbyView), new PropertyMetadata(true));

        public bool ToggleWorkspaceArea {
            get { return (bool)GetValue(ToggleWorkspaceAreaProperty); }
            set { SetValue(ToggleWorkspaceAreaProperty, value); }
        }

        #endregion ToggleWorkspaceArea

        #region RequiresSignIn

        public static readonly DependencyProperty RequiresSignInProperty =
            DependencyProperty.Register(nameof(RequiresSignIn), typeof(bool), typeof(WorkspaceLobbyView), new PropertyMetadata(false));

        public bool RequiresSignIn {
            get { return (bool)GetValue(RequiresSignInProperty); }
            set { SetValue(RequiresSignInProperty, value); }
        }

        #endregion RequiresSignIn

        #region CurrentSelection

        /// <summary>
        /// BindsTwoWayByDefault means a XAML binding writes the user's selection back to its source
        /// even when no Mode is given.
        /// </summary>
        public static readonly DependencyProperty CurrentWorkspaceSelectionProperty =
            DependencyProperty.Register(nameof(CurrentWorkspaceSelection), typeof(INotifyPropertyChanged), typeof(WorkspaceLobbyView), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public INotifyPropertyChanged CurrentWorkspaceSelection {
            get { return (INotifyPropertyChanged)GetValue(CurrentWorkspaceSelectionProperty); }
            set { SetValue(CurrentWorkspaceSelectionProperty, value); }
        }

        #endregion CurrentSelection

        #region WorkspacesList

        /// <summary>
        /// Uses no metadata options, so the list binds one-way unless the binding asks for more.
        /// </summary>
        public static readonly DependencyProperty WorkspacesListProperty =
            DependencyProperty.Register(nameof(WorkspacesList), typeof(IEnumerable<INotifyPropertyChanged>), typeof(WorkspaceLobbyView), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.None));

        public IEnumerable<INotifyPropertyChanged> WorkspacesList {
            get { return (IEnumerable<INotifyPropertyChanged>)GetValue(WorkspacesListProperty); }
            set { SetValue(WorkspacesListProperty, value); }
        }

        #endregion WorkspacesList

        /// <summary>
        /// Moves focus to the container of the newly selected item; ContainerFromItem yields null
        /// when nothing is selected or no container has been generated, and the null-conditional
        /// call then skips focusing.
        /// </summary>
        private void PublicWorkspaces_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            var selected = WorkspacesListBox.ItemContainerGenerator.ContainerFromItem(WorkspacesListBox.SelectedItem) as ListBoxItem;
            selected?.Focus();
        }

        private void ItemMouseDown(object sender, MouseButtonEventArgs e) {
            // ReactiveUI's Execute returns an observable that does nothing until subscribed; the
            // empty handlers start it and discard both results and errors.
            mainMenuViewModel?.CancelPresentationMenu.Execute().Subscribe(_ => { }, _ => { });
        }

        private void Grid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e) {
            // Set before anything else so HandleDoubleClick ignores double clicks while the right
            // button is held; the right-button-up handler clears it.
            mainMenuViewModel.RightMouseDown = true;

            var fe = sender as FrameworkElement;
            if(fe is null || mainMenuViewModel is null) { return; }

            LastSelectedWorkspaceEditBtn = fe;
            // Setting false first makes the following true a real change even if it was already
            // true, so a setter that only notifies on change still reports this press.
            mainMenuViewModel.TouchDown = false;
            mainMenuViewModel.TouchDown = true;
            // Position is relative to this view, not to the clicked element.
            mainMenuViewModel.LastTouchPos = e.GetPosition(this);

            var presentationModel = fe.DataContext as PresentationModel;
            if (!(presentationModel is null)) {
                // Hold runs only when the element's DataContext is a PresentationModel; a
                // MarketplaceSample row records placement and touch state but triggers nothing.
                mainMenuViewModel?.Hold?.Execute(presentationModel).Subscribe(_ => { }, _ => { });
            }
        }

        private void Grid_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e) {
            mainMenuViewModel.RightMouseDown = false;
        }

        private void PresentationEllipsis_Click(object sender, RoutedEventArgs e) {
            var fe = sender as FrameworkElement;
            if (fe is null || mainMenuViewModel is null) { return; }
            LastSelectedWorkspaceEditBtn = fe;

            var presentationModel = fe.DataContext as PresentationModel;
            // Only the element named NetworkPresentationEllipsis updates
            // CurrentSignedInUserPresentation, and it assigns the value even when the DataContext
            // cast gave null.
            if (fe.Name == "NetworkPresentationEllipsis") {
                mainMenuViewModel.CurrentSignedInUserPresentation = presentationModel;
            }
            if (!(presentationModel is null)) {
                mainMenuViewModel?.Hold?.Execute(presentationModel).Subscribe(_ => { }, _ => { });
            }
        }

        private void Viewbox_Loaded(object sender, RoutedEventArgs e) {
            mainMenuViewModel?.CancelPresentationMenu.Execute().Subscribe(_ => { }, _ => { });
        }

        private void MainGrid_MouseDown(object sender, MouseButtonEventArgs e) {
            mainMenuViewModel?.CancelPresentationMenu.Execute().Subscribe(_ => { }, _ => { });
        }


        #region Workspaces Scroll
        /// <summary>
        /// Sums the absolute vertical change of every scroll event, so scrolling down 30 then up 10
        /// totals 40, not 20.
        /// </summary>
        private double totalScrolled;
        #endregion Workspaces Scroll

        #region IDisposable
        // This code added to correctly implement the disposable pattern.
        protected virtual void Dispose(bool disposing) {
            if (!disposed) {
                if (disposing) {
                    // free other managed objects that implement
                    // IDisposable only
                    LastSelectedWorkspaceEditBtn = null;
                    // Releases the handler registration made in the constructor; the static
                    // element is cleared just before this.
                    disposables.Dispose();
                }

                disposed = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose() {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);

        }
        #endregion

        private void PublicWorkspaces_ScrollChanged(object sender, ScrollChangedEventArgs e) {
            // Math.Abs makes upward and downward scrolling add equally to the running total.
            totalScrolled += Math.Abs(e.VerticalChange);
        }

        /// <summary>
        /// Does nothing while the right button is down, so a right press followed by left clicks
        /// does not start anything; only PresentationModel and MarketplaceSample contexts lead to
        /// an action.
        /// </summary>
        private async void HandleDoubleClick(object sender, MouseButtonEventArgs e) {
            if (sender is FrameworkElement fe && !(mainMenuViewModel is null)) {
                if (!mainMenuViewModel.RightMouseDown) {
                    IShellContentViewModel shellContentView = Locator.Current.GetService<IShellContentViewModel>();
                    if (fe.DataContext is PresentationModel presentationModel) {
                        shellContentView.IsBusyProgressText = NonTranslatedStrings.LoadingPresentation;
                        // The busy indicator is queued under this view and dequeued after the
                        // presentation command finishes, whether or not the command throws.
                        shellContentView.QueueIsBusy(this);
                        try {
                            // The empty catch swallows any failure from StartPresentation, and the
                            // finally block dequeues the busy indicator on every path, success or
                            // failure.
                            await mainMenuViewModel?.StartPresentation?.Execute(presentationModel);
                        } catch { 
                        } finally {
                            shellContentView.DeQueueIsBusy(this);
                        }
                    } else if (fe.DataContext is MarketplaceSample marketplaceSample) {
                        // Unlike the presentation branch, this download path sets no busy
                        // indicator and has no try block around it.
                        await marketplaceSample.MarketplaceDownload.Execute(marketplaceSample);
                    }
                }
            }
        }

        private void WorkspaceLobbyView_Loaded(object sender, RoutedEventArgs e)
        {
            // Fetched again on each load; the manager is then given this view together with
            // IsOurItem, the same predicate the mouse-up handler applies.
            playerSettings = Locator.Current.GetService<PlayerSettings>();
            // Initialize the unified double-click manager
            SelectedItemDoubleClickManager.Initialize(this, IsOurItem);
        }

        /// <summary>
        /// Pairs with the Initialize call in Loaded, so double-click detection is active only while
        /// the view is loaded.
        /// </summary>
        private void WorkspaceLobbyView_Unloaded(object sender, RoutedEventArgs e)
        {
            // Clean up the double-click manager
            SelectedItemDoubleClickManager.Cleanup();
        }

        /// <summary>
        /// Only PresentationModel and MarketplaceSample items take part in double-click handling;
        /// any other item type is ignored.
        /// </summary>
        private bool IsOurItem(object item)
        {
            return item is PresentationModel || item is MarketplaceSample;
        }

        private void WorkspaceItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Use the unified double-click manager
            if (sender is FrameworkElement fe && fe.DataContext is object workspaceItem)
            {
                // Repeats the IsOurItem test inline, so only these two types reach the manager's
                // mouse-down tracking.
                if (workspaceItem is PresentationModel || workspaceItem is MarketplaceSample)
                {
                    SelectedItemDoubleClickManager.HandleItemMouseDown(workspaceItem);
                }
            }
        }

        private async void WorkspaceItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Use the unified double-click manager
            if (sender is FrameworkElement fe && fe.DataContext is object workspaceItem)
            {
                // The && short-circuits, so items of other types never reach HandleItemMouseUp.
                // HandleDoubleClick is async void and is not awaited, so this handler returns
                // while the presentation or download is still running.
                if (IsOurItem(workspaceItem) && SelectedItemDoubleClickManager.HandleItemMouseUp(workspaceItem))
                {
                    // Capture the clicked element as the trigger for window placement
                    UiPlacement.SetLastTrigger(fe);
                    // Double-click detected, handle the action
                    HandleDoubleClick(sender, e);
                }
            }
        }

        private void BeginPresBtn_Click(object sender, RoutedEventArgs e)
        {
            // The try/catch keeps any failure while looking up the container from escaping the
            // click handler; this method only records the placement target.
            try
            {
                // Ensure we record the actual clicked item's visual element so window placement targets the correct row
                var selected = WorkspacesListBox?.SelectedItem;
                // With no selection, no placement target is recorded, and UiPlacement keeps
                // whatever trigger it had before.
                if (selected == null) return;
                // The cast gives null when the selected item has no generated container, and in
                // that case the previous trigger is kept.
                var container = WorkspacesListBox.ItemContainerGenerator.ContainerFromItem(selected) as FrameworkElement;
                if (container != null)
                {
                    UiPlacement.SetLastTrigger(container);
                }
            }
            catch { }
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {

        }

    }
}
