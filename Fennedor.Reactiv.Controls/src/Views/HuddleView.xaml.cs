/*
 * WPF code-behind for a user control that ReactiveUI pairs with a HuddleViewModel. The constructor
 * copies the ViewModel dependency property into DataContext, so XAML bindings follow whichever
 * view model is assigned. It also registers an activation block whose cleanup action is empty.
 * Both subscriptions go into one CompositeDisposable, which the dispose pattern releases once.
 */
using ReactiveUI;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using Fennedor.Core;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Views
{
    public partial class HuddleView : UserControl, IViewFor<HuddleViewModel>, IDisposable
    {
        private bool disposed = false;
        private CompositeDisposable disposables = new CompositeDisposable();

        public HuddleView()
        {
            InitializeComponent();
            // WhenAnyValue emits the current value at once and again on every change, so
            // DataContext is set whether ViewModel is assigned before or after construction.
            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            this.WhenActivated(d =>
            {
                Disposable
                    .Create(() =>
                    {

                    })
                    .DisposeWith(d);
            }).DisposeWith(disposables);
        }

        public HuddleViewModel ViewModel
        {
            get { return (HuddleViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        object IViewFor.ViewModel
        {
            get { return (HuddleViewModel)ViewModel; }
            // The cast throws InvalidCastException for an object of any other type; it does not
            // quietly store null.
            set { ViewModel = (HuddleViewModel)value; }
        }

        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            "ViewModel", typeof(HuddleViewModel), typeof(HuddleView));


        /////
        // IDispose
        /////
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the first call has an effect. With disposing false, as from the finalizer, the
        /// managed CompositeDisposable is left alone and the instance is only marked disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    disposables.Dispose();
                    disposables = null;
                }

                disposed = true;
            }
        }

        ~HuddleView()
        {
            Dispose(false);
        }

    }
}
