/*
 * Connects the AddEditMeetingViewModel to its XAML. Whatever view model sits in the ViewModel
 * dependency property is copied into DataContext, so the XAML bindings follow it. When the
 * premade-team selection changes, the newly selected teams are passed to the view model. The
 * binding subscription is held in a CompositeDisposable that Dispose releases.
 */
using Google.Apis.Calendar.v3.Data;
using MaterialDesignThemes.Wpf;
using Splat;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using Fennedor.Core;
using Fennedor.Reactiv.ViewModels.Huddle;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.Enums;
using Fennedor.Reactiv.Services.Remote.Models;
using System.Reactive.Linq;
using Newtonsoft.Json.Linq;

namespace Fennedor.Reactiv.Controls.Views.Huddle
{
    /// <summary>
    /// Interaction logic for AddEditMeetingView.xaml
    /// </summary>
    public partial class AddEditMeetingView : UserControl, IViewFor<AddEditMeetingViewModel>, IDisposable
    {
        public AddEditMeetingView()
        {
            InitializeComponent();

            // WhenAnyValue emits the current value first, so DataContext is set even before any
            // view model is assigned, including to null.
            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);
        }

        public AddEditMeetingViewModel ViewModel
        {
            get => (AddEditMeetingViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (AddEditMeetingViewModel)value;
        }
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register("ViewModel", typeof(AddEditMeetingViewModel), typeof(AddEditMeetingView),
                                        new PropertyMetadata(null));

        private CompositeDisposable disposables = new CompositeDisposable();

        #region IDisposable Members
        public void Dispose()
        {
            disposables?.Dispose();
        }
        #endregion

        #region UI actions
        private void premadeTeamSelectedHandler(object sender, SelectionChangedEventArgs e)
        {
            // Only e.AddedItems is passed, so deselected teams are not reported. ToHashSet drops
            // duplicate entries, and Cast throws if an added item is not a RemotePremadeTeam.
            ViewModel.PopulatePremadeTeamDetails(e.AddedItems.Cast<RemotePremadeTeam>().ToHashSet());
        }
        #endregion

    }
}
