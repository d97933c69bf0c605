/*
 * Code-behind for the pen quality settings view. It binds ViewModel into DataContext, bounds the
 * Viewbox width by the UI scale factor, and on each activation fades the main stack panel in and
 * shrinks its two labels to fit. SetTextSizes measures each label's text in the current
 * localization culture and scales its font down when the text would be wider than 90 units. The
 * activation scope releases the fade animator on deactivation, and Dispose ends the DataContext
 * binding and the activation subscription.
 */
using ReactiveUI;
using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Fennedor.Reactiv.ViewModels;
using System.Windows.Threading;
using Fennedor.Reactiv.Controls;
using Splat;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for PenQualitySettingsView.xaml
    /// </summary>
    public partial class PenQualitySettingsView : IViewFor<PenQualitySettingsViewModel>
    {

        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register("ViewModel", typeof(PenQualitySettingsViewModel), typeof(PenQualitySettingsView));

        private bool disposedValue;
        private readonly CompositeDisposable disposables = new CompositeDisposable();

        /// <summary>
        /// Resolved once per instance, before the constructor body runs, so the Viewbox limits
        /// below use the factor in effect at construction.
        /// </summary>
        private PlayerSettings PlayerSettings { get; } = Splat.Locator.Current.GetService<PlayerSettings>();

        public PenQualitySettingsView()
        {
            InitializeComponent();

            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            // At factor 1.5 the Viewbox may range from 411 to 850.5 units wide.
            this.Viewbox.MinWidth = 274 * PlayerSettings.UIScaleFactor;
            this.Viewbox.MaxWidth = 567 * PlayerSettings.UIScaleFactor;

            this.WhenActivated(waDisposables =>
            {
                UIAnimationHelper.ReleaseOpacityAnimator(mainStackPanel);
                mainStackPanel.Opacity = 0;

                // Sizes are recomputed on every activation, so labels whose text changed with the
                // culture are re-fitted.
                SetTextSizes();

                Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    UIAnimationHelper.OpacityToAnimator(mainStackPanel, 1, UIAnimationHelper.SETTINGS_FADE_TIME);
                }), DispatcherPriority.ContextIdle);

                // Deactivation releases the fade animator only. A later activation of this
                // instance fades in and resizes text again.
                Disposable.Create(() =>
                {
                    UIAnimationHelper.ReleaseOpacityAnimator(mainStackPanel);
                }).DisposeWith(waDisposables);
            })
            .DisposeWith(disposables);
        }

        public PenQualitySettingsViewModel ViewModel
        {
            get { return (PenQualitySettingsViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            // A value of another type throws InvalidCastException here, while null is passed
            // through.
            set { ViewModel = (PenQualitySettingsViewModel)value; }
        }

        /// <summary>
        /// Width is measured bold at a fixed size of 20 with one pixel per dip, not at the current
        /// FontSize, so every activation computes the same result. Width grows linearly with size,
        /// so 20 * 90 / width makes the text about 90 wide: a label measuring 120 gets font 15. A
        /// label that already fits keeps its existing size.
        /// </summary>
        private void SetTextSizes()
        {
            int totalWidth = 90;

            //Measure the texts first and resize if needed
            double textWidth = new System.Windows.Media.FormattedText(
                EnableText.Text,
                WPFLocalizeExtension.Engine.LocalizeDictionary.Instance.Culture,
                FlowDirection.LeftToRight,
                new Typeface(EnableText.FontFamily, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
                20,
                Brushes.Black, new System.Windows.Media.NumberSubstitution(),
                1).Width;

            double qualityTextWidth = new System.Windows.Media.FormattedText(
                QualityText.Text,
                WPFLocalizeExtension.Engine.LocalizeDictionary.Instance.Culture,
                FlowDirection.LeftToRight,
                new Typeface(QualityText.FontFamily, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
                20,
                Brushes.Black, new System.Windows.Media.NumberSubstitution(),
                1).Width;

            if (textWidth > totalWidth)
            {
                EnableText.FontSize = 20 * totalWidth / textWidth;
            }

            if (qualityTextWidth > totalWidth)
            {
                QualityText.FontSize = 20 * totalWidth / qualityTextWidth;
            }
        }

        /// <summary>
        /// The flag lets the body run once; later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    disposables.Dispose();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // With no finalizer declared, there is nothing to suppress after disposing.
            Dispose(true);
        }
    }
}
