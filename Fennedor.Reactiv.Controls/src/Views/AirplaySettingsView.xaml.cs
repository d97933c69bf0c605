/*
 * Code-behind for a settings panel. It binds its view model as the DataContext, sizes its Viewbox
 * from the player's UI scale factor, fades its main grid in each time it is activated, and
 * disables itself when AppInfo reports a secondary instance. The binding and activation
 * subscriptions share one CompositeDisposable, which Dispose releases once.
 */
#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
namespace Fennedor.Reactiv.Views
{
    using MahApps.Metro;
    using ReactiveUI;
    using System;
    using System.Reactive;
    using System.Reactive.Disposables;
    using System.Reactive.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Animation;
    using System.Windows.Threading;
    using Fennedor.Helpers;
    using Fennedor.Services;
    using Fennedor.Reactiv.Services;
    using Fennedor.Reactiv.Controls;
    using Fennedor.Reactiv.Events;
    using Fennedor.Reactiv.ViewModels;
    
    
    /// <summary>
    /// AirplaySettingsView
    /// </summary>
    public partial class AirplaySettingsView : System.Windows.Controls.UserControl, ReactiveUI.IViewFor<AirplaySettingsViewModel>, ReactiveUI.IViewFor, ReactiveUI.IActivatableView, System.IDisposable, System.Windows.Markup.IComponentConnector {
        
        private bool disposed = false;
        
        #region Fields and Properties
        
        /// <summary>
        /// Holds the DataContext binding and the activation subscription, so one Dispose call ends
        /// both.
        /// </summary>
        private readonly System.Reactive.Disposables.CompositeDisposable disposables = new System.Reactive.Disposables.CompositeDisposable();

        public static readonly System.Windows.DependencyProperty ViewModelProperty = System.Windows.DependencyProperty.Register(nameof(ViewModel), typeof(AirplaySettingsViewModel), typeof(AirplaySettingsView));

        public AirplaySettingsViewModel ViewModel {
            get {
                return (AirplaySettingsViewModel)this.GetValue(AirplaySettingsView.ViewModelProperty);
            }
            set {
                this.SetValue(AirplaySettingsView.ViewModelProperty, value);
            }
        }

        object IViewFor.ViewModel {
            get {
                return ViewModel;
            }
            set {
                // Because of the as cast, a value of any other type clears ViewModel to null
                // instead of throwing.
                ViewModel = value as AirplaySettingsViewModel;
            }
        }

		#endregion

		#region Constructor

		public AirplaySettingsView()
        {
            this.InitializeComponent();
            
			// Keeps DataContext equal to ViewModel, so XAML bindings resolve against whichever
			// view model is assigned later.
			this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(disposables);
            
			var playerSettings = Splat.DependencyResolverMixins.GetService<Fennedor.Reactiv.PlayerSettings>(Splat.Locator.Current);
			// The width limits scale linearly with UIScaleFactor, so at 1.5 the Viewbox is kept
			// between 600 and 1200.
			this.Viewbox.MinWidth = 400D * playerSettings.UIScaleFactor;
			this.Viewbox.MaxWidth = 800D * playerSettings.UIScaleFactor;
        
			this.WhenActivated(d => {
				UIAnimationHelper.ReleaseOpacityAnimator(mainGrid);
				mainGrid.Opacity = 0;
				// ContextIdle is below the Render and Loaded priorities, so the fade from 0 to 1
				// starts only after work already queued at those priorities.
				this.Dispatcher.BeginInvoke((Action)(() => {
					UIAnimationHelper.OpacityToAnimator(mainGrid, 1, UIAnimationHelper.SETTINGS_FADE_TIME);
				}), DispatcherPriority.ContextIdle);

				// Registers a no-op disposable, because deactivation has nothing of its own to
				// undo.
				d(System.Reactive.Disposables.Disposable.Create(()=> { }));
			}).DisposeWith(disposables);
			
            // Any exception from reading AppInfo is swallowed and the control stays enabled.
            try
            {
    			if(AppInfo.Instance.IsSecondaryInstance)
    			{
    				this.IsEnabled = false;
    			}
            }
            catch
            {
            }
        
		}
		#region IDisposable Support

		protected virtual void Dispose(bool disposing)
		{
			// The flag makes repeated Dispose calls harmless. On the finalizer path disposing is
			// false, so the managed subscriptions are not touched.
			if(!disposed)
			{
				if (disposing)
				{
					if(disposables != null && !disposables.IsDisposed)
					{
						disposables.Dispose();
					}
				}
				disposed = true;
			}
		}
		
		~AirplaySettingsView()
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
