/*
 * A WPF popup view that keeps a horizontal page-preview scroller and its view model's
 * PagePreviewScrollPosition in step both ways. The constructor binds ViewModel to DataContext, and
 * on activation enables the scroller and moves it to each new position the view model reports.
 * ScrollChangedHandler writes user scrolling back to the view model. The touch and mouse press
 * handlers set a shared flag so that the next scroll change is undone instead of stored.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.Events;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for PaginationExportPopupView.xaml
    /// </summary>
    public partial class PaginationExportPopupView : UserControl, IViewFor<PaginationExportPopupViewModel>, IDisposable
    {
        /// <summary>
        /// Holds the DataContext binding and the WhenActivated registration, so Dispose tears down
        /// both.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();
        
        public PaginationExportPopupView()
        {
            InitializeComponent();

            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);
            
            this.WhenActivated(waDisposables =>
            {
                PagePreviewScroller.IsEnabled = true;
                
                ViewModel.WhenAnyValue(s => s.PagePreviewScrollPosition)
                    .Subscribe(position =>
                    {
                        PagePreviewScroller.ScrollToHorizontalOffset(position);
                    })
                    .DisposeWith(waDisposables);                
                
                // Deactivation disposes this scope and so calls Dispose, which also ends the
                // activation registration, so a later activation does not run this block again.
                Disposable.Create(() => Dispose()).DisposeWith(waDisposables);
            }).DisposeWith(disposables);
        }

        public PaginationExportPopupViewModel ViewModel
        {
            get
            {
                return (PaginationExportPopupViewModel)GetValue(ViewModelProperty);
            }
            set
            {
                SetValue(ViewModelProperty, value);
            }
        }
        
        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            set { ViewModel = (PaginationExportPopupViewModel)value; }
        }

        /// <summary>
        /// Backing ViewModel with a dependency property lets it be set from XAML and observed by
        /// WhenAnyValue.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register("ViewModel", typeof(PaginationExportPopupViewModel), typeof(PaginationExportPopupView));

        public void Dispose()
        {
            // The check makes repeated calls harmless, such as one from deactivation and one from
            // an owner.
            if (disposables != null && !disposables.IsDisposed)
            {
                disposables.Dispose();
            }
        }
        
        private void PagePreviewTouchUp(object sender, TouchEventArgs e)
        {
        }

        private bool selected;

        private void ScrollChangedHandler(object sender, ScrollChangedEventArgs e)
        {
            // After a touch or mouse press on either list, the next scroll change is not written
            // to the view model; instead the scroller is sent back to its previous offset,
            // and the flag is cleared so only that one change is treated this way.
            if (selected)
            {
                var difference = e.HorizontalChange;
                // For example, a change of +40 ending at offset 300 scrolls back to 260, and the
                // scroll change that follows, with the flag cleared, stores 260.
                PagePreviewScroller.ScrollToHorizontalOffset(e.HorizontalOffset - difference);
                selected = false;
            }
            else
            {
                ViewModel.PagePreviewScrollPosition = e.HorizontalOffset;
            }
        }

        /// <summary>
        /// Either press handler arms the flag, and nothing clears it until a scroll change arrives.
        /// </summary>
        private void PagePreviewPopUpListTouchDownHandler(object sender, TouchEventArgs e)
        {
            selected = true;
        }

        private void PagePreviewPopUpListMouseDownHandler(object sender, MouseButtonEventArgs e)
        {
            selected = true;
        }
    }
}
