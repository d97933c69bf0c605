/*
 * Hosts the wizard and swaps in the view of whichever page the view model makes current. The view
 * model lives in DataContext, and setting it subscribes to CurrentPage, so each change resolves
 * and shows the view registered for that page.
 */
using System;
using System.Reactive.Linq;
using System.Windows.Controls;
using FWInstaller.ViewModels;
using ReactiveUI;
using Splat;

namespace FWInstaller.Views
{
    /// <summary>
    /// The wizard: page list, the current page's view (resolved from the registered
    /// IViewFor&lt;page view model&gt;) and the Back/Next/Exit buttons.
    /// </summary>
    public partial class WizardView : UserControl, IViewFor<WizardViewModel>, IDisposable
    {
        private readonly ViewActivation activation = new ViewActivation();
        private IDisposable pageSubscription;

        public WizardView()
        {
            InitializeComponent();
            activation.Attach(this, () => ViewModel);
        }

        public WizardViewModel ViewModel
        {
            get => (WizardViewModel)DataContext;
            set
            {
                DataContext = value;
                // The previous view model's subscription is dropped first, so only the current one
                // drives the page host.
                pageSubscription?.Dispose();
                pageSubscription = value?.WhenAnyValue(x => x.CurrentPage)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(ShowPage);
            }
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (WizardViewModel)value;
        }

        private void ShowPage(WizardPageViewModel page)
        {
            if (page == null)
            {
                PageHost.Content = null;
                return;
            }

            // Builds the closed interface type from the page's runtime type; for example,
            // TouchFrameViewModel gives IViewFor<TouchFrameViewModel>. If no view is registered,
            // the host is left empty.
            var view = (IViewFor)Locator.Current.GetService(typeof(IViewFor<>).MakeGenericType(page.GetType()));
            if (view != null)
            {
                view.ViewModel = page;
            }
            PageHost.Content = view;
        }

        public void Dispose()
        {
            pageSubscription?.Dispose();
            activation.Dispose();
        }
    }
}
