/*
 * Shows a set of named accent-color buttons and outlines the one that matches the stored accent
 * color. The constructor binds the view model to DataContext, sizes the Viewbox from the player's
 * UI scale factor and marks the current color, and each activation fades the main panel in again.
 * A click removes the old outline, outlines the clicked button and stores that button's background
 * as the new hex value. The PlayerSettings instance is taken from the Splat locator once per
 * control and used by each of these steps.
 */
#pragma warning disable
using System.Windows.Controls;
using System.Windows;
using ReactiveUI;
using Splat;
using System.Reactive.Disposables;
using System;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.Controls;
using System.Windows.Media.Animation;

namespace Fennedor.Reactiv.Views
{
    public partial class AccentColorSettingsView : UserControl, IViewFor<AccentColorSettingsViewModel>
    {
        /// <summary>
        /// Backing store for ViewModel; keeping the value in a dependency property lets both WPF
        /// bindings and WhenAnyValue observe changes to it.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(AccentColorSettingsViewModel), typeof(AccentColorSettingsView));

        /// <summary>
        /// Owns the DataContext binding and the activation subscription for the lifetime of this
        /// control.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();

        public AccentColorSettingsView()
        {
            InitializeComponent();

            // Copies every ViewModel change into DataContext, so XAML bindings follow the view
            // model without a separate assignment.
            this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(disposables);

            // The width range scales linearly: with a factor of 1.5 it becomes 340.5 to 681.
            Viewbox.MinWidth = 227 * PlayerSettings.UIScaleFactor;
            Viewbox.MaxWidth = 454 * PlayerSettings.UIScaleFactor;

            // Thickness 2 marks the selected button and 0 clears it; this has to run after
            // InitializeComponent, which creates the buttons.
            SetAccentColor(PlayerSettings.AccentColor, 2);

            this.WhenActivated(d =>
            {
                // Releasing the opacity animator first lets the local value 0 take effect, so the
                // panel starts hidden on each activation.
                UIAnimationHelper.ReleaseOpacityAnimator(mainStackPanel);
                mainStackPanel.Opacity = 0;
                // ContextIdle delays the fade-in until higher-priority layout and render work has
                // run, so the panel fades in fully laid out.
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    UIAnimationHelper.OpacityToAnimator(mainStackPanel, 1, UIAnimationHelper.SETTINGS_FADE_TIME);
                }),
                        System.Windows.Threading.DispatcherPriority.ContextIdle);
                // Empty disposable tied to the activation scope; deactivation has nothing to undo.
                Disposable.Create(() =>
                {
                }).DisposeWith(d);
            }).DisposeWith(disposables);
        }

        public AccentColorSettingsViewModel ViewModel
        {
            get
            {
                return (AccentColorSettingsViewModel)GetValue(ViewModelProperty);
            }
            set
            {
                SetValue(ViewModelProperty, value);
            }
        }
        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            set { ViewModel = (AccentColorSettingsViewModel)value; }
        }

        /// <summary>
        /// Auto-property initializers run before the constructor body, so this is already resolved
        /// when the constructor calls SetAccentColor.
        /// </summary>
        private PlayerSettings PlayerSettings { get; } = Locator.Current.GetService<PlayerSettings>();

        #region Event Listner

        private void Color_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the previous color first matters; a button name that has no case below
            // leaves every border unchanged.
            SetAccentColor(PlayerSettings.AccentColor, 0);
            SetAccentColor((sender as Button).Name, 2);
            // A SolidColorBrush's ToString yields its color as a #AARRGGBB string.
            PlayerSettings.AccentColorHexValue = (sender as Button).Background.ToString();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Picks the button whose field name equals the given string; a null or unknown name
        /// matches no case and does nothing.
        /// </summary>
        private void SetAccentColor(string color, int thickness)
        {
            switch (color)
            {
                case nameof(Teal):
                    Teal.BorderThickness = new Thickness(thickness);
                    break;
                case nameof(Cyan):
                    Cyan.BorderThickness = new Thickness(thickness);
                    break;
                case nameof(LightBlue):
                    LightBlue.BorderThickness = new Thickness(thickness);
                    break;
                case nameof(Blue):
                    Blue.BorderThickness = new Thickness(thickness);
                    break;
                case nameof(Indigo):
                    Indigo.BorderThickness = new Thickness(thickness);
                    break;
                case nameof(Purple):
                    Purple.BorderThickness = new Thickness(thickness);
                    break;
                case nameof(Yellow):
                    Yellow.BorderThickness = new Thickness(thickness);
                    break;
                case nameof(Amber):
                    Amber.BorderThickness = new Thickness(thickness);
                    break;
                case nameof(Orange):
                    Orange.BorderThickness = new Thickness(thickness);
                    break;
                case nameof(DeepOrange):
                    DeepOrange.BorderThickness = new Thickness(thickness);
                    break;
                case nameof(Red):
                    Red.BorderThickness = new Thickness(thickness);
                    break;
                case nameof(Lime):
                    Lime.BorderThickness = new Thickness(thickness);
                    break;
                
            }
        }

        #endregion
    }
}
