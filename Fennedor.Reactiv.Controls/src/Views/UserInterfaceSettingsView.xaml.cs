/*
 * A settings panel for UserInterfaceSettingsViewModel that mirrors ViewModel into DataContext,
 * fades its main grid in on each activation, and scales fonts, icons and margins from the
 * PlayerSettings UIScaleFactor as elements load. List item mouse handlers call the view model to
 * record the previous settings view on press and to update the menu layout on release. A mouse
 * wheel handler scrolls the nearest enclosing ScrollViewer itself, and subscriptions are released
 * through the dispose pattern.
 */
using MaterialDesignThemes.Wpf;
using ReactiveUI;
using Splat;
using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Fennedor.Controls;
using Fennedor.Helpers;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.ViewModels.Settings;
using Fennedor.Reactiv.Views;

namespace Fennedor.Reactiv.Views
{
    public partial class UserInterfaceSettingsView : UserControl, IViewFor<UserInterfaceSettingsViewModel>, IDisposable
    {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(UserInterfaceSettingsViewModel), typeof(UserInterfaceSettingsView));
        private bool disposed;
        private CompositeDisposable disposables = new CompositeDisposable();
        public UserInterfaceSettingsView()
        {
            this.InitializeComponent();
            this.WhenAnyValue<UserInterfaceSettingsView, UserInterfaceSettingsViewModel>(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(this.disposables);
            // The heading font size is set inside the activation block, so it is recomputed from
            // the current scale factor on every activation; a factor of 1.25 gives 50.
            this.WhenActivated(d =>
            {
                UIAnimationHelper.ReleaseOpacityAnimator(this.mainGrid);
                this.mainGrid.Opacity = 0.0;
                this.Dispatcher.BeginInvoke(new Action(delegate ()
                {
                    UIAnimationHelper.OpacityToAnimator(this.mainGrid, 1, UIAnimationHelper.SETTINGS_FADE_TIME);

                }), System.Windows.Threading.DispatcherPriority.ContextIdle);

                var playerSettings = Splat.Locator.Current.GetService<PlayerSettings>();

                SelectText.FontSize = 40 * playerSettings.UIScaleFactor;

                Disposable.Create(() =>
                {
                }).DisposeWith(d);
            }).DisposeWith(this.disposables);
        }
        public UserInterfaceSettingsViewModel ViewModel
        {
            get
            {
                return (UserInterfaceSettingsViewModel)GetValue(ViewModelProperty);
            }
            set
            {
                this.SetValue(ViewModelProperty, value);
            }
        }

        object IViewFor.ViewModel
        {
            get
            {
                return this.ViewModel;
            }

            set
            {
                this.ViewModel = value as UserInterfaceSettingsViewModel;
            }
        }
        /// <summary>
        /// A preview (tunnelling) handler, so the previous view is recorded before the ListBoxItem
        /// itself handles the press.
        /// </summary>
        private void ListBoxItem_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            ViewModel.SetPreviousSettingsView();
        }

        /// <summary>
        /// Mouse up comes after the press handled above, so the layout update sees the recorded
        /// previous view.
        /// </summary>
        private void ListBoxItem_MouseUp(object sender, MouseButtonEventArgs e)
        {
            ViewModel.UpdateMenuLayout();
        }

        /// <summary>
        /// Loaded handlers size each templated element as it enters the tree; icons get 30 by 30
        /// scaled units, so a factor of 2 gives 60 by 60.
        /// </summary>
        private void PackIcon_Loaded(object sender, RoutedEventArgs e)
        {
            var icon = sender as ReactivIcon;

            var playerSettings = Splat.Locator.Current.GetService<PlayerSettings>();

            icon.Width = 30 * playerSettings.UIScaleFactor;
            icon.Height = 30 * playerSettings.UIScaleFactor;           
        }
        /// <summary>
        /// Text gets a 20 unit font and a 20 unit left margin, both scaled; the sender is expected
        /// to be a TextBlock.
        /// </summary>
        private void PackText_Loaded(object sender, RoutedEventArgs e)
        {
            var text = sender as TextBlock;
            var playerSettings = Splat.Locator.Current.GetService<PlayerSettings>();

            text.FontSize = 20 * playerSettings.UIScaleFactor;
            text.Margin = new Thickness(20 * playerSettings.UIScaleFactor, 0, 0, 0);
        }
        private void CustomText_Loaded(object sender, RoutedEventArgs e)
        {
            var text = sender as TextBlock;

            var playerSettings = Splat.Locator.Current.GetService<PlayerSettings>();

            text.FontSize = 20 * playerSettings.UIScaleFactor;
            text.Margin = new Thickness(20 * playerSettings.UIScaleFactor, 0, 0, 0);
        }
        /// <summary>
        /// Same 30 by 30 scaled size as PackIcon_Loaded, for rectangle icons.
        /// </summary>
        private void CustomIcon_Loaded(object sender, RoutedEventArgs e)
        {
            var icon = sender as System.Windows.Shapes.Rectangle;

            var playerSettings = Splat.Locator.Current.GetService<PlayerSettings>();

            icon.Width = 30 * playerSettings.UIScaleFactor;
            icon.Height = 30 * playerSettings.UIScaleFactor;
        }

        /// <summary>
        /// Marking the event handled stops the window from bouncing when a touch pan reaches the
        /// end of the scroll range.
        /// </summary>
        private void ScrollViewer_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Scrolls the nearest ScrollViewer above the element under the pointer and marks the event
        /// handled so outer elements do not also scroll; if none is found or it cannot scroll, the
        /// event keeps routing.
        /// </summary>
        private void Root_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            var depObj = e.OriginalSource as DependencyObject;

            if (depObj == null)
            {
                return;
            }
            var parent = Util.FindParent<ScrollViewer>(depObj);

            if (parent != null)
            {
                if (parent.ComputedVerticalScrollBarVisibility == System.Windows.Visibility.Visible || parent.ExtentHeight > parent.ViewportHeight)
                {//only scroll if scrollBar visible or if scroll possible
                    // Each delta unit moves a third of a unit: one notch of 120 at offset 100
                    // gives 100 - 40 = 60, scrolling up, while -120 moves down to 140.
                    double value = parent.VerticalOffset - e.Delta / 3d;
                    parent.ScrollToVerticalOffset(value);
                    e.Handled = true;
                }
            }
        }
        /// <summary>
        /// Repeated calls are ignored through the disposed flag, and only an explicit Dispose
        /// releases the subscriptions.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    this.disposables.Dispose();
                }

                this.disposed = true;
            }
        }
        ~UserInterfaceSettingsView()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
