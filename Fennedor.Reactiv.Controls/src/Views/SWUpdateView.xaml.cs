/*
 * A user control for SWUpdateViewModel that mirrors its ViewModel dependency property into
 * DataContext for the XAML bindings and fades its main panel in from transparent each time it is
 * activated. The binding subscription and the activation registration are both held in one
 * CompositeDisposable owned by the control.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using Fennedor.Controls;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.ViewModels.Settings;
using System.Reactive.Disposables;
using Splat;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for SWUpdateView.xaml
    /// </summary>
    public partial class SWUpdateView : UserControl, IViewFor<SWUpdateViewModel>
    {
        /// <summary>
        /// Backs ViewModel so it can be set or bound from XAML, and gives WhenAnyValue a property
        /// to observe.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(SWUpdateViewModel), typeof(SWUpdateView));

        private CompositeDisposable disposables = new CompositeDisposable();
        public SWUpdateView()
        {
          

            InitializeComponent();
            // WhenAnyValue emits the current value first and then every change, so DataContext
            // starts equal to ViewModel (null at first) and follows each later assignment.
            this.WhenAnyValue<SWUpdateView, SWUpdateViewModel>(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(this.disposables);

            this.WhenActivated(d =>
            {
                UIAnimationHelper.ReleaseOpacityAnimator(this.mainStackPanel);
                this.mainStackPanel.Opacity = 0.0;
                // Queued at ContextIdle so the fade starts after pending layout and rendering, by
                // which point the zero opacity set above has taken effect.
                this.Dispatcher.BeginInvoke(new Action(delegate ()
                {
                    UIAnimationHelper.OpacityToAnimator(this.mainStackPanel, 1, UIAnimationHelper.SETTINGS_FADE_TIME);
                }), System.Windows.Threading.DispatcherPriority.ContextIdle);

        

                Disposable.Create(() =>
                {
                }).DisposeWith(d);
            }).DisposeWith(this.disposables);

        }

        public SWUpdateViewModel ViewModel
        {
            get
            {
                return (SWUpdateViewModel)GetValue(ViewModelProperty);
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
                return ViewModel;
            }

            set
            {
                // A direct cast, so assigning an object that is not an SWUpdateViewModel throws
                // InvalidCastException, while null passes through.
                ViewModel = (SWUpdateViewModel)value;
            }
        }
    }
}
