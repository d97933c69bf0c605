/*
 * Code-behind for a folder settings list. It binds its view model as the DataContext, fades in and
 * rescales its heading on activation, and sizes icons and labels by the player's UI scale factor
 * as each one loads. Pressing a list item tells the view model to record the previous settings
 * view, and releasing it asks for a menu layout update, so the view model must derive from
 * SettingsSelectionBase. Mouse wheel input becomes manual vertical scrolling of a ScrollViewer,
 * and touch boundary feedback is suppressed.
 */
#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
namespace Fennedor.Reactiv.Views
{
    using MahApps.Metro;
    using ReactiveUI;
    using System;
    using System.Reactive.Disposables;
    using System.Reactive.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Threading;
    using Fennedor.Controls;
    using Fennedor.Reactiv;
    using Fennedor.Helpers;
    using Fennedor.Reactiv.Controls;
    using Fennedor.Reactiv.ViewModels;
    using Splat;
    using System.Windows.Shapes;
    
    
    /// <summary>
    /// FolderSettingsView
    /// </summary>
    public partial class FolderSettingsView : System.Windows.Controls.UserControl, ReactiveUI.IViewFor<Fennedor.Reactiv.ViewModels.FolderSettingsViewModel>, ReactiveUI.IViewFor, ReactiveUI.IActivatableView, System.IDisposable, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector {
        
        private bool disposed = false;
        
        #region Fields and Properties
        
        /// <summary>
        /// Owns the DataContext binding and the activation subscription, and Dispose releases both
        /// together.
        /// </summary>
        private readonly System.Reactive.Disposables.CompositeDisposable disposables = new System.Reactive.Disposables.CompositeDisposable();

        public static readonly System.Windows.DependencyProperty ViewModelProperty = System.Windows.DependencyProperty.Register(nameof(ViewModel), typeof(FolderSettingsViewModel), typeof(FolderSettingsView));

        public FolderSettingsViewModel ViewModel {
            get {
                return (FolderSettingsViewModel)this.GetValue(FolderSettingsView.ViewModelProperty);
            }
            set {
                this.SetValue(FolderSettingsView.ViewModelProperty, value);
            }
        }

        object IViewFor.ViewModel {
            get {
                return ViewModel;
            }
            set {
                ViewModel = value as FolderSettingsViewModel;
            }
        }

		#endregion

		#region Constructor

		public FolderSettingsView()
        {
            this.InitializeComponent();

			this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(disposables);
            this.WhenActivated(d => {
				UIAnimationHelper.ReleaseOpacityAnimator(mainGrid);
				mainGrid.Opacity = 0;
				this.Dispatcher.BeginInvoke((Action)(() => {
					UIAnimationHelper.OpacityToAnimator(mainGrid, 1, UIAnimationHelper.SETTINGS_FADE_TIME);
				}), DispatcherPriority.ContextIdle);

                // Read on each activation, so the heading font follows the current scale factor,
                // for example 40 at 1.0 and 60 at 1.5.
                var playerSettings = Splat.DependencyResolverMixins.GetService<PlayerSettings>(Splat.Locator.Current);
				this.SelectText.FontSize = 40d * playerSettings.UIScaleFactor;

				d(System.Reactive.Disposables.Disposable.Create(()=> { }));
			}).DisposeWith(disposables);
		}

		/// <summary>
		/// PreviewMouseDown fires before the item's MouseUp, so the previous view is recorded
		/// before UpdateMenuLayout runs. A null ViewModel throws here.
		/// </summary>
		private void ListBoxItem_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			((SettingsSelectionBase)ViewModel).SetPreviousSettingsView();
		}
		 
		private void ListBoxItem_MouseUp(object sender, RoutedEventArgs e)
		{
			((SettingsSelectionBase)ViewModel).UpdateMenuLayout();
		}

		private void PackIcon_Loaded(object sender, RoutedEventArgs e)
		{
			// Only ReactivIcon senders are expected. For any other sender the as cast yields null
			// and the size assignments throw.
			FrameworkElement icon = sender as ReactivIcon;

            var playerSettings = Splat.DependencyResolverMixins.GetService<PlayerSettings>(Splat.Locator.Current);

			// The icon stays square at 30 units times the scale factor, so it is 60 by 60 at a
			// factor of 2.
			icon.Width  = 30d * playerSettings.UIScaleFactor;
			icon.Height = 30d * playerSettings.UIScaleFactor;
		}
		
		private void PackText_Loaded(object sender, RoutedEventArgs e)
		{
			var text = sender as TextBlock;

            var playerSettings = Splat.DependencyResolverMixins.GetService<PlayerSettings>(Splat.Locator.Current);

			text.FontSize = 20d * playerSettings.UIScaleFactor;
			// Font size and left margin both use 20 units scaled, for example 30 each at 1.5.
			text.Margin = new Thickness(20d * playerSettings.UIScaleFactor, 0, 0, 0);
		}

		private void CustomText_Loaded(object sender, RoutedEventArgs e)
		{
			var text = sender as TextBlock;

            var playerSettings = Splat.DependencyResolverMixins.GetService<PlayerSettings>(Splat.Locator.Current);

			text.FontSize = 20d * playerSettings.UIScaleFactor;
			text.Margin = new Thickness(20d * playerSettings.UIScaleFactor, 0, 0, 0);
		}

		private void CustomIcon_Loaded(object sender, RoutedEventArgs e)
		{
			// Custom icons are Rectangle shapes, sized the same as the packed icons.
			var icon = sender as Rectangle;

            var playerSettings = Splat.DependencyResolverMixins.GetService<PlayerSettings>(Splat.Locator.Current);

			icon.Width  = 30d * playerSettings.UIScaleFactor;
			icon.Height = 30d * playerSettings.UIScaleFactor;
		}

		private void Root_MouseWheel(object sender, MouseWheelEventArgs e)
		{
			var source = e.OriginalSource as System.Windows.DependencyObject;
			if(source == null)
			{
				return;
			}

			var scrollViewer = source.FindParent<ScrollViewer>();
			if(scrollViewer != null)
			{
				// Scrolls only when there is something to scroll; otherwise the event stays
				// unhandled and keeps routing.
				if(scrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible || scrollViewer.ExtentHeight > scrollViewer.ViewportHeight)
				{
					// One wheel notch up (Delta 120) moves the view up by 40 units, and -120 moves
					// it down by 40.
					var offset = scrollViewer.VerticalOffset - (double)e.Delta / 3d;
					scrollViewer.ScrollToVerticalOffset(offset);
					// Marking the event handled stops it from also reaching other wheel handlers
					// along its route.
					e.Handled = true;
				}
			}
		}
		
		private void ScrollViewer_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
		{
			// Handling the feedback stops the window from shifting when touch panning reaches the
			// end of the scroll range.
			e.Handled = true;
		}
		
		#region IDisposable Support

		protected virtual void Dispose(bool disposing)
		{
			if(!disposed)
			{
				if (disposing)
				{
					// Runs only on the explicit Dispose path; the finalizer passes false and skips
					// managed cleanup.
					disposables.Dispose();
				}
				disposed = true;
			}
		}
		
		~FolderSettingsView()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion

		#endregion

	}
}
