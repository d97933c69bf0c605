/*
 * Code-behind for a settings panel. It binds its view model as DataContext, sizes a Viewbox by the
 * UI scale factor, and fades the panel in on each activation. Three radio buttons map onto the
 * view model's toolbar offset option: the Click handlers write the option, and the Loaded handlers
 * read it back to check the matching button. The view model must therefore already be set when the
 * buttons load, or no initial check appears. A Loaded handler on a text block shrinks its font
 * when the text would overflow a fixed width.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Splat;

using ReactiveUI;

using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Logik für AdditionalSettingsView.xaml
    /// </summary>
    public partial class AdditionalSettingsView : UserControl, IViewFor<AdditionalSettingsViewModel>, IActivatableView
    {
        /// <summary>
        /// Holds the view-model binding and the WhenActivated registration for the lifetime of the
        /// control.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();
        public AdditionalSettingsView()
        {
            InitializeComponent();
            // Data binding
            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            // Set viewbox size
            PlayerSettings settings = Locator.Current.GetService<PlayerSettings>();
            // The width range scales with PlayerSettings.UIScaleFactor; with a factor of 1.5 the
            // Viewbox may size between 411 and 850.5.
            Viewbox.MinWidth = 274 * settings.UIScaleFactor;
            Viewbox.MaxWidth = 567 * settings.UIScaleFactor;

            // Binding
            this.WhenActivated(d =>
            {
                // Runs on each activation: the panel is reset to opacity 0 so the fade restarts
                // from invisible every time the view is shown again.
                UIAnimationHelper.ReleaseOpacityAnimator(mainStackPanel);
                mainStackPanel.Opacity = 0;
                // Queued at ContextIdle, below Render and Loaded priority, so the fade to full
                // opacity over SETTINGS_FADE_TIME starts only after the panel has been laid out
                // and drawn at opacity 0.
                this.Dispatcher.BeginInvoke((Action)(() => { UIAnimationHelper.OpacityToAnimator(mainStackPanel, 1, UIAnimationHelper.SETTINGS_FADE_TIME); }),
                                             DispatcherPriority.ContextIdle);

                Disposable.Create(() => {}).DisposeWith(d);                
                
            })
            .DisposeWith(disposables);
        }

        /// <summary>
        /// Registered without metadata, so the value is null until a view model is assigned;
        /// WhenAnyValue in the constructor pushes each new value into DataContext.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(AdditionalSettingsViewModel), typeof(AdditionalSettingsView));
        public AdditionalSettingsViewModel ViewModel { get { return (AdditionalSettingsViewModel)GetValue(ViewModelProperty); } set { SetValue(ViewModelProperty, value); } }

        /// <summary>
        /// The direct cast throws InvalidCastException if a non-null object of another type is
        /// assigned through the interface.
        /// </summary>
        object IViewFor.ViewModel { get { return ViewModel; } set { ViewModel = (AdditionalSettingsViewModel)value; } }

        #region EventHandlers
        /// <summary>
        /// Thickens the rectangle's stroke to 6 when a touch manipulation begins on it.
        /// </summary>
        private void Rectangle_ManipulationStarting(object sender, System.Windows.Input.ManipulationStartingEventArgs e)
        {
            (sender as System.Windows.Shapes.Rectangle).StrokeThickness = 6;
        }

        /// <summary>
        /// Each of the three Click handlers writes one ToolBarOffSetOptions value (None, Landscape,
        /// Portrait), and does nothing while ViewModel is null.
        /// </summary>
        private void RadioButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.ViewModel != null)
                this.ViewModel.OffSetOption = AdditionalSettingsViewModel.ToolBarOffSetOptions.None;
        }

        private void RadioButton_Click_1(object sender, RoutedEventArgs e)
        {
            if (this.ViewModel != null)
                this.ViewModel.OffSetOption = AdditionalSettingsViewModel.ToolBarOffSetOptions.Landscape;
        }

        /// <summary>
        /// Each Loaded handler checks its button only if the current option matches, so the button
        /// for the current option starts checked; with no view model, none does.
        /// </summary>
        private void RadioButton_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.ViewModel != null && this.ViewModel.OffSetOption == AdditionalSettingsViewModel.ToolBarOffSetOptions.None)
                (sender as System.Windows.Controls.RadioButton).IsChecked = true;
        }

        private void RadioButton_Loaded_1(object sender, RoutedEventArgs e)
        {
            if (this.ViewModel != null && this.ViewModel.OffSetOption == AdditionalSettingsViewModel.ToolBarOffSetOptions.Landscape)
                (sender as System.Windows.Controls.RadioButton).IsChecked = true;
        }

        private void RadioButton_Click_2(object sender, RoutedEventArgs e)
        {
            if (this.ViewModel != null)
                this.ViewModel.OffSetOption = AdditionalSettingsViewModel.ToolBarOffSetOptions.Portrait;
        }

        private void RadioButton_Loaded_2(object sender, RoutedEventArgs e)
        {
            if (this.ViewModel != null && this.ViewModel.OffSetOption == AdditionalSettingsViewModel.ToolBarOffSetOptions.Portrait)
                (sender as System.Windows.Controls.RadioButton).IsChecked = true;
        }

        /// <summary>
        /// Measures the text at a fixed font size of 16, regardless of the block's current
        /// FontSize, then scales the font down linearly so the text fits in 365 units.
        /// </summary>
        private void TextBlock_Loaded(object sender, RoutedEventArgs e)
        {
            var tb = sender as System.Windows.Controls.TextBlock;
            var boxWidth = 365;

            //https://stackoverflow.com/questions/2870951/create-textblock-and-auto-adjust-fontsize-to-make-text-fit
            var ft = new System.Windows.Media.FormattedText(tb.Text,
                WPFLocalizeExtension.Engine.LocalizeDictionary.Instance.Culture,
                System.Windows.FlowDirection.LeftToRight,
                new System.Windows.Media.Typeface(
                    tb.FontFamily,
                    FontStyles.Normal,
                    FontWeights.Regular,
                    FontStretches.Normal),
                16,
                System.Windows.Media.Brushes.Black,
                new System.Windows.Media.NumberSubstitution(),
                1);

            double actualWidth = ft.Width;
            if (actualWidth > boxWidth)
            {
                // Example: text measuring 500 units wide at size 16 gets 16 * 365 / 500 = 11.68;
                // text that already fits keeps its font size.
                tb.FontSize = 16 * boxWidth / actualWidth;
            }
        }
        #endregion
    }
}
