/*
 * Provides the projector link settings panel and the handlers its item templates use. The
 * constructor mirrors the view-model into DataContext, scales the viewbox, and fades the grid in
 * on each activation. Rename and edit-name handlers climb from the clicked button to an enclosing
 * element, collect every descendant, and act on those named NameTextBox. Other handlers gate
 * SetAsDefault behind a one-second TouchHold, toggle a popup, and select list items on preview
 * mouse down.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MaterialDesignThemes.Wpf;
using ReactiveUI;
using Splat;
using Fennedor.Helpers;
using Fennedor.Input.Utility;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.ViewModels;


namespace Fennedor.Reactiv.Views
{
    public partial class ProjectorSettingsView : UserControl, IViewFor<ProjectorLinkViewModel>
    {
        /// <summary>
        /// Backing store for ViewModel, so it can be set by WPF binding or XAML as well as by
        /// ReactiveUI.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            nameof(ViewModel), typeof(ProjectorLinkViewModel), typeof(ProjectorSettingsView));
        /// <summary>
        /// Holds the DataContext binding and the WhenActivated subscription; disposing it ends
        /// both.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();

        public ProjectorLinkViewModel ViewModel
        {
            get => (ProjectorLinkViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (ProjectorLinkViewModel)value;
        }

        public ProjectorSettingsView()
        {
            InitializeComponent();

            this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(disposables);
            var uiScaleFactor = Locator.Current.GetService<PlayerSettings>().UIScaleFactor;
            // Width limits scale with the UI factor; for example a factor of 2 gives 400 to 800.
            this.Viewbox.MinWidth = 200 * uiScaleFactor;
            this.Viewbox.MaxWidth = 400 * uiScaleFactor;
            this.WhenActivated(d =>
            {
                UIAnimationHelper.ReleaseOpacityAnimator(mainGrid);
                mainGrid.Opacity = 0;
                // Queued at ContextIdle, so the fade from 0 starts after pending layout and
                // rendering work.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    UIAnimationHelper.OpacityToAnimator(mainGrid, 1, UIAnimationHelper.SETTINGS_FADE_TIME);
                }), System.Windows.Threading.DispatcherPriority.ContextIdle);

                Disposable.Create((Action)(() =>
                {
                    // Any other disposal logic when the view is deactivated
                })).DisposeWith(d);
            }).DisposeWith(disposables);
        }

        private async void EditNameMouseDown(object sender, MouseButtonEventArgs e)
        {
            var btn = sender as Button;

            List<DependencyObject> allchildren = new List<DependencyObject>();
            // The path is button, its parent grid, that grid's parent, then the parent of the
            // latter's TemplatedParent; any missing link throws NullReferenceException.
            var grid = btn.Parent as FrameworkElement;
            var cc = grid.Parent as FrameworkElement;
            // With T inferred as DependencyObject, every descendant is collected.
            FindChildren(allchildren, (cc.TemplatedParent as FrameworkElement).Parent);

            foreach (DependencyObject t in allchildren)
            {
                if (t is FrameworkElement fe && fe.Name == "NameTextBox")
                {
                    // Each NameTextBox found is awaited in turn for 500 ms, and the result is
                    // ignored.
                    await Util.TouchHold(fe, TimeSpan.FromMilliseconds(500));
                }
            }
        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Does nothing when no view-model is set.
            ViewModel?.HandleProjectorLostFocus();
        }

        /// <summary>
        /// Selecting all on focus means the next keystroke replaces the whole name; a sender that
        /// is not a TextBox is ignored.
        /// </summary>
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox)?.SelectAll();
        }

        private void RenameBtnHandler(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;

            List<DependencyObject> allchildren = new List<DependencyObject>();
            var grid = btn.Parent as FrameworkElement;
            var cc = grid.Parent as FrameworkElement;
            FindChildren(allchildren, (cc.TemplatedParent as FrameworkElement).Parent);

            foreach (DependencyObject t in allchildren)
            {
                // If several NameTextBox elements match, each is focused in turn and the last one
                // keeps focus.
                if (t is FrameworkElement fe && fe.Name == "NameTextBox")
                {
                    (fe as TextBox).Focus();
                    (fe as TextBox).SelectAll();
                }
            }
        }

        /// <summary>
        /// Walks the visual tree depth first and adds each node whose type is T or derives from it
        /// before visiting its children, so nested matches are found too.
        /// </summary>
        private void FindChildren<T>(List<T> results, DependencyObject startNode)
        where T : DependencyObject
        {
            int count = VisualTreeHelper.GetChildrenCount(startNode);
            for (int i = 0; i < count; i++)
            {
                DependencyObject current = VisualTreeHelper.GetChild(startNode, i);
                // Children are searched whether or not the node matches.
                if ((current.GetType()).Equals(typeof(T)) || (current.GetType()).IsSubclassOf(typeof(T)))
                {
                    T asType = (T)current;
                    results.Add(asType);
                }
                FindChildren<T>(results, current);
            }
        }

        private async void btn_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // SetAsDefault runs only when TouchHold reports true after 1000 ms.
            if (await Util.TouchHold(sender as FrameworkElement, TimeSpan.FromMilliseconds(1000)))
            {
                await ViewModel.SetAsDefault();
            }
        }

        private void SelectBorder_TouchDown(object sender, System.Windows.Input.TouchEventArgs e)
        {
            // A Border with no child named PopupBox makes popup null, and the toggle then throws.
            PopupBox popup = VisualUtility.FindChild((sender as Border), "PopupBox") as PopupBox;
            popup.IsPopupOpen = !popup.IsPopupOpen;
        }

        private void List_PreviewLeftMouseDown(object sender, MouseButtonEventArgs e)
        {
            ListBoxItem item = null;
            // Runs in the preview phase, before inner controls handle the press, so clicking any
            // part of an item selects it.
            item = (ListBoxItem)GetParentDependencyObjectFromVisualTree((DependencyObject)e.MouseDevice.DirectlyOver, typeof(ListBoxItem));
            // An item that is already selected is left as is and not refocused.
            if (item != null && !item.IsSelected)
            {
                item.IsSelected = true;
                item.Focus();
            }
        }

        /// <summary>
        /// Returns startObject itself if it is of the given type, otherwise the nearest matching
        /// ancestor, or null when the root is reached without a match.
        /// </summary>
        private DependencyObject GetParentDependencyObjectFromVisualTree(DependencyObject startObject, System.Type type)
        {
            DependencyObject parent = startObject;
            while (parent != null)
            {
                if (type.IsInstanceOfType(parent))
                    break;
                parent = VisualTreeHelper.GetParent(parent);
            }

            return parent;
        }
    }
}
