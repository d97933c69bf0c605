/*
 * A WPF view for a screen saver that takes its view model from DataContext, either directly or
 * through a sheet view model's ScreenSaver property. On each such change it subscribes to the view
 * model's visibility, background and size, keeping LayoutGrid and ScreenSaverEl in step. Every
 * subscription goes into one shared list, which Dispose empties and nulls on deactivation. On a
 * later activation the null list is the signal to subscribe again and replay the current
 * DataContext.
 */
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Views
{
    public partial class ScreenSaverView : UserControl, IViewFor<ScreenSaverViewModel>
    {
        /// <summary>
        /// Null only after Dispose; WhenActivated checks for null to know it must rebuild the
        /// subscriptions.
        /// </summary>
        private List<IDisposable> disposables = new List<IDisposable>();

        public static readonly DependencyProperty ViewModelProperty =
           DependencyProperty.Register("ViewModel", typeof(ScreenSaverViewModel), typeof(ScreenSaverView));
        public ScreenSaverViewModel ViewModel
        {
            get { return (ScreenSaverViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }
        /// <summary>
        /// A value of any other type than ScreenSaverViewModel makes the cast throw
        /// InvalidCastException.
        /// </summary>
        object IViewFor.ViewModel { get => ViewModel; set => ViewModel = (ScreenSaverViewModel)value; }
        
        public ScreenSaverView()
        {
            InitializeComponent();

            Action<DependencyPropertyChangedEventArgs> onDataContextChanged = x =>
            {
                if (x.NewValue is ISheetViewModel svm)
                {
                    
                    if (svm.ScreenSaver != null)
                    {
                        // Setting DataContext raises DataContextChanged again, so the handler
                        // reruns and takes the ScreenSaverViewModel branch. With a null
                        // ScreenSaver the sheet stays as DataContext and nothing is bound.
                        DataContext = svm.ScreenSaver;
                    }
                }
                else if (x.NewValue is ScreenSaverViewModel ssvm)
                {
                    ViewModel = ssvm; 
                    

                        this.OneWayBind(ViewModel, vm => vm.Background, v => v.ScreenSaverEl.ViewModel);
                   
                        disposables.Add(ssvm.WhenAnyValue(y => y.IsVisible).Subscribe(y => {
                            // Shown means the background is resized to the view model's current
                            // Width and Height.
                            LayoutGrid.Visibility = y ? Visibility.Visible : Visibility.Collapsed;
                            if (ViewModel.Background != null)
                            {
                                ViewModel.Background.Width = ViewModel.Width;
                                ViewModel.Background.Height = ViewModel.Height;
                            }
                        }));
                        disposables.Add(ssvm.WhenAnyValue(y => y.Background).Subscribe(y =>
                        {
                            if (y == null)
                            {
                                // With no background the grid is hidden and made fully transparent
                                // (alpha 0x00).
                                ScreenSaverEl.ViewModel = null;
                                LayoutGrid.Visibility = Visibility.Collapsed;
                                LayoutGrid.Background = new SolidColorBrush(Color.FromArgb(0x00, 0x00, 0x00, 0x00));
                            }
                            else
                            {
                                // A background is drawn over opaque black (alpha 0xFF).
                                LayoutGrid.Background = new SolidColorBrush(Color.FromArgb(0xFF, 0x00, 0x00, 0x00));
                                ScreenSaverEl.ViewModel = y;
                            }
                        }));

                    // WhenAnyValue emits the current pair when subscribed, so sizes apply at once
                    // as well as on every later change of either value.
                    disposables.Add(ssvm.WhenAnyValue(y => y.Width, y => y.Height).Subscribe(y =>
                    {
                        if (ViewModel.Background != null)
                        {
                            ViewModel.Background.Width = ViewModel.Width;
                            ViewModel.Background.Height = ViewModel.Height;
                        }
                        
                        ScreenSaverEl.Width = ViewModel.Width;
                        ScreenSaverEl.Height = ViewModel.Height;
                    }));
                }
            };
            disposables.Add(this.Events().DataContextChanged.Subscribe(onDataContextChanged));
            this.WhenActivated(waDisposables =>
            {
                if (disposables == null)
                {
                    disposables = new List<IDisposable>();
                    disposables.Add(this.Events().DataContextChanged.Subscribe(onDataContextChanged));
                    // Replays the current DataContext with a null old value, so the view model
                    // that was already set gets bound as if it had just arrived.
                    onDataContextChanged(new DependencyPropertyChangedEventArgs(DataContextProperty, null, DataContext));
                }
                // Deactivation calls Dispose, which nulls the list and so arms the rebuild above
                // for the next activation.
                Disposable.Create(() =>
                {
                    Dispose();
                })
                .DisposeWith(waDisposables);
            });


        }

        public void Dispose()
        {
            if (disposables != null)
            {
                foreach (IDisposable item in disposables)
                    item.Dispose();
            }
            // Once null, a second Dispose call does nothing.
            disposables = null;
        }
    }
}
