/*
 * Lets the user pick a speech from the recent-speeches list of the shared SpeechMenuViewModel,
 * which it takes from the Splat locator as its DataContext. A press on an item records where the
 * pointer went down, reports the item to SelectedItemDoubleClickManager and selects it. A release
 * runs SelectRecentSpeechCommand only when the manager accepts the release. Moving the pressed
 * pointer past the player's drag threshold cancels that pending selection. The manager is set up
 * on Loaded and cleaned up on Unloaded. The scale converter at the end multiplies a ReScale value
 * by a factor from the XAML.
 */
#pragma warning disable CS0612
using System;
using System.Linq;
using System.Reactive;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Animation;
using FluidKit.Controls;
using MaterialDesignThemes.Wpf;
using ReactiveUI;
using Splat;
using Fennedor.Helpers;
using Fennedor.Input;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.ViewModels.Speech;
using Fennedor.Services;

namespace Fennedor.Reactiv.Controls.Views.Speech
{
    /// <summary>
    /// Interaction logic for PITCH_LoadContentPanel.xaml
    /// </summary>
    public partial class PITCH_LoadContentPanel : UserControl
    {
        public PITCH_LoadContentPanel()
        {
            InitializeComponent();
            // The view model is resolved here rather than passed in, so this control shares
            // whatever SpeechMenuViewModel instance the locator holds.
            this.DataContext = Locator.Current.GetService<SpeechMenuViewModel>();
            playerSettings = Locator.Current.GetService<PlayerSettings>();

            // Subscribing is what runs the command; the empty error handler keeps a failed run
            // from throwing out of the subscription.
            this.NextCommand = ReactiveUI.ReactiveCommand.Create(() =>
            {
                (DataContext as SpeechMenuViewModel)?.SelectRecentSpeechCommand.Execute().Subscribe(_ => { }, _ => { });
            });

            // The handlers tie the double-click manager's lifetime to the control being in the
            // visual tree.
            this.Loaded += OnViewLoaded;
            this.Unloaded += OnViewUnloaded;
        }

        public bool ShowCheckMarkBtn
        {
            get { return (bool)GetValue(ShowCheckMarkBtnProperty); }
            set { SetValue(ShowCheckMarkBtnProperty, value); }
        }

        public static readonly DependencyProperty ShowCheckMarkBtnProperty =
            DependencyProperty.Register(nameof(ShowCheckMarkBtn), typeof(bool), typeof(PITCH_LoadContentPanel), new PropertyMetadata(false));

        public bool ShowTopLeftCornerNumber
        {
            get { return (bool)GetValue(ShowTopLeftCornerNumberProperty); }
            set { SetValue(ShowTopLeftCornerNumberProperty, value); }
        }

        public static readonly DependencyProperty ShowTopLeftCornerNumberProperty =
            DependencyProperty.Register(nameof(ShowTopLeftCornerNumber), typeof(bool), typeof(PITCH_LoadContentPanel), new PropertyMetadata(true, ShowNumPropChanged));

        private static void ShowNumPropChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var loadContentPanel = (PITCH_LoadContentPanel)d;
            // Runs only when the value changes, so the default of true leaves TopLeftCornerNum as
            // the XAML declares it; Hidden keeps the element's layout space, unlike Collapsed.
            if ((bool)e.NewValue == false)
            {
                loadContentPanel.TopLeftCornerNum.Visibility = Visibility.Hidden;
            }
            else
            {
                loadContentPanel.TopLeftCornerNum.Visibility = Visibility.Visible;
            }
        }

        public double ReScale
        {
            get { return (double)GetValue(ReScaleProperty); }
            set { SetValue(ReScaleProperty, value); }
        }

        public static readonly DependencyProperty ReScaleProperty =
            DependencyProperty.Register(nameof(ReScale), typeof(double), typeof(PITCH_LoadContentPanel), new PropertyMetadata(1.0));

        public ReactiveCommand<Unit, Unit> NextCommand { get; }

        void OnViewLoaded(object sender, RoutedEventArgs e)
        {
            // IsOurItem limits the manager to items from this panel's recent list.
            SelectedItemDoubleClickManager.Initialize(this, IsOurItem);
        }

        void OnViewUnloaded(object sender, RoutedEventArgs e)
        {
            SelectedItemDoubleClickManager.Cleanup();
        }

        bool IsOurItem(object item)
        {
            if (item is SpeechModel speech)
            {
                // Returns false when there is no view model, the list is null, or the item is not
                // in it.
                return (DataContext as SpeechMenuViewModel)?.RecentSpeeches?.Contains(speech) == true;
            }
            return false;
        }

        void RecentSpeechLeftMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is SpeechModel speech)
            {
                // Stored relative to this control so RecentSpeechMouseMove can measure drag
                // distance in the same coordinates.
                touchDownStartPoint = e.GetPosition(this);
                SelectedItemDoubleClickManager.HandleItemMouseDown(speech);
                if (DataContext is SpeechMenuViewModel viewModel)
                {
                    viewModel.SelectedRecentSpeech = speech;
                }
            }
        }

        void RecentSpeechLeftMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is SpeechModel speech)
            {
                // Only a release the manager accepts opens the speech; a plain press just selects
                // it.
                if (SelectedItemDoubleClickManager.HandleItemMouseUp(speech))
                {
                    if (DataContext is SpeechMenuViewModel viewModel)
                    {
                        viewModel.SelectedRecentSpeech = speech;
                        // Reassigns the selection first so the command acts on the released item.
                        viewModel.SelectRecentSpeechCommand.Execute().Subscribe(_ => { }, _ => { });
                    }
                }
            }
        }

        void RecentSpeechMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }
            var position = e.GetPosition(this);
            var threshold = playerSettings.DoubleClickDragCancelThreshold;
            // Either axis alone can cancel: with a threshold of 10, a press at (100,100) and a
            // move to (108,112) differ by 12 in Y, so the selection is cancelled.
            if (Math.Abs(touchDownStartPoint.X - position.X) >= threshold || Math.Abs(touchDownStartPoint.Y - position.Y) >= threshold)
            {
                SelectedItemDoubleClickManager.CancelSelection();
            }
        }

        /// <summary>
        /// Holds (0,0) until the first press on an item.
        /// </summary>
        private Point touchDownStartPoint;

        private PlayerSettings playerSettings;
    }

    public class PITCH_LoadContentPanelScaleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var val = (double)value;
            // A scale of exactly 1 skips parsing, so the parameter is not read for an unscaled
            // panel.
            if (val == 1) { return val; }
            // Parsed with the invariant culture so "1.5" means one and a half in any locale; a
            // ReScale of 0.8 with "1.5" gives 1.2.
            var multiplier = Double.Parse((string)parameter, System.Globalization.CultureInfo.InvariantCulture);
            val *= multiplier;
            return val;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
