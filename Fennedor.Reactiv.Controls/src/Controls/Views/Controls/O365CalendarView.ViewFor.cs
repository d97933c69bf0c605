using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using ReactiveUI;
using Fennedor.Reactiv.ViewModels.Controls;

namespace Fennedor.Reactiv.Controls.Views.Controls
{
    /// <summary>
    /// The view the Bootstrapper registers for O365CalendarViewModel: the view model becomes the
    /// DataContext and its EventList (also when replaced on refresh) feeds the board's Events.
    /// </summary>
    public partial class O365CalendarView : IViewFor<O365CalendarViewModel>
    {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            "ViewModel",
            typeof(O365CalendarViewModel),
            typeof(O365CalendarView),
            new PropertyMetadata(null, (d, e) =>
            {
                var view = (O365CalendarView)d;
                var vm = e.NewValue as O365CalendarViewModel;
                view.DataContext = vm;
                view.eventListSubscription.Disposable = vm?
                    .WhenAnyValue(x => x.EventList)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(list => view.Events = list);
            }));

        private readonly SerialDisposable eventListSubscription = new SerialDisposable();

        public O365CalendarViewModel ViewModel
        {
            get => (O365CalendarViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = value as O365CalendarViewModel;
        }
    }
}
