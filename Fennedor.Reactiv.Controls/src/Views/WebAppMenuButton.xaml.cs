/*
 * Code-behind for a menu button that shrinks slightly on press and springs back on release. After
 * the release animation it runs the WebAppSelected command of the WebAppMenuButtonViewModel in its
 * DataContext. The Shadows dependency property, true by default, shows or collapses ShadowBox
 * through a ReactiveUI subscription held in Disposables. The BackEase used by both animations is
 * created on the first Loaded event.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using ReactiveUI;
using Fennedor.Core;
using Fennedor.Helpers;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for WebAppMenuButton.xaml
    /// </summary>
    public partial class WebAppMenuButton : UserControl, IDisposable
    {
        /// <summary>
        /// Milliseconds to wait before the command runs; the same value is passed as the duration
        /// to both scale animations.
        /// </summary>
        const int ANIM_DURATION = 250;
        BackEase ease;

        public static readonly DependencyProperty ShadowsProperty =
           DependencyProperty.Register("Shadows", typeof(bool), typeof(WebAppMenuButton), new UIPropertyMetadata(true));
        public bool Shadows
        {
            get { return (bool)GetValue(ShadowsProperty); }
            set { SetValue(ShadowsProperty, value); }
        }

        CompositeDisposable Disposables { get; } = new CompositeDisposable();

        public WebAppMenuButton()
        {
            InitializeComponent();
            MouseDown += new MouseButtonEventHandler(HuddleMenuButton_MouseDown);
            MouseUp += new MouseButtonEventHandler(HuddleMenuButton_MouseUp);
            Loaded += new RoutedEventHandler(HuddleMenuButton_Loaded);

            // show or hide the shadowbox
            this.WhenAnyValue(x => x.Shadows)
               .Subscribe(shadows =>
               {
                   if (shadows)
                   {
                       ShadowBox.Visibility = Visibility.Visible;
                   }
                   else
                   {
                       ShadowBox.Visibility = Visibility.Collapsed;
                   }
               })
               .DisposeWith(Disposables);
        }

        private void HuddleMenuButton_Loaded(object sender, RoutedEventArgs e)
        {
            // The ease is created lazily on Loaded, so a press before the control loads passes a
            // null ease to the animator.
            if (ease == null)
            {
                ease = new BackEase();
            }
        }

        protected virtual void HuddleMenuButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Shrinks the button to 95% on both axes while it is pressed.
            var scale = 0.95;
            Controls.UIAnimationHelper.ScaleTransformToAnimator(ButtonScale, scale, scale, ANIM_DURATION, ease, null);
        }

        protected virtual void HuddleMenuButton_MouseUp(object sender, MouseButtonEventArgs e)
        {
            var scale = 1;
            // Forget starts the task without awaiting it, so the handler returns at once while the
            // release animation and the delayed command continue.
            HandleButtonAnimation(scale).Forget();
        }

        private async Task HandleButtonAnimation(int scaleTo)
        {
            Controls.UIAnimationHelper.ScaleTransformToAnimator(ButtonScale, scaleTo, scaleTo, ANIM_DURATION, ease, null);

            // Waiting out the animation lets the button visibly return to full size before the
            // command starts. If DataContext is not a WebAppMenuButtonViewModel, the cast gives
            // null and the call that follows throws.
            await Task.Delay(ANIM_DURATION);

            (DataContext as WebAppMenuButtonViewModel).WebAppSelected.Execute().Subscribe();
        }

        #region Dispose

        bool disposedValue;

        /// <summary>
        /// The first call releases Disposables, which ends the Shadows subscription; later calls
        /// find disposedValue set and do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Disposables.Dispose();
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion
    }
}
