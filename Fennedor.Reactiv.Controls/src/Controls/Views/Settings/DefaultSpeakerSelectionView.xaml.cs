/*
 * Links a speaker list with the selection view model's default speaker. On load, and on item
 * changes while the selection is empty, the default is found by moniker and selected. A user pick
 * copies id, moniker and name into the default speaker and sets Dirty. Each handler takes the view
 * model from DataContext and skips its work when that is absent or of another type.
 */
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.ViewModels.Settings;

namespace Fennedor.Reactiv.Controls.Views.Settings
{
    /// <summary>
    /// Interaction logic for DefaultSpeakerSelectionView.xaml
    /// </summary>
    public partial class DefaultSpeakerSelectionView : UserControl
    {
        public DefaultSpeakerSelectionView()
        {
            InitializeComponent();
            ((INotifyCollectionChanged)List.Items).CollectionChanged += List_CollectionChanged;
        }

        private void List_Loaded(object sender, RoutedEventArgs e)
        {
            DefaultSpeakerSelectionViewModel dsvm = DataContext as DefaultSpeakerSelectionViewModel;
            if (dsvm != null)
            {
                // Sets the selection from the stored default's moniker when the list first loads.
                dsvm.SelectedSpeaker = dsvm.FindSelection(dsvm.DefaultSpeaker.Moniker);
            }
        }

        private void List_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            DefaultSpeakerSelectionViewModel dsvm = DataContext as DefaultSpeakerSelectionViewModel;
            // Fills the selection only while it is empty, so a later change to the list's items
            // leaves an existing pick alone.
            if (dsvm != null && dsvm.SelectedSpeaker == null)
            {
                dsvm.SelectedSpeaker = dsvm.FindSelection(dsvm.DefaultSpeaker.Moniker);
            }
        }

        private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DefaultSpeakerSelectionViewModel dsvm = DataContext as DefaultSpeakerSelectionViewModel;
            if (dsvm != null)
            {
                DefaultAudio selected = List.SelectedItem as DefaultAudio;
                // A selection equal to the stored default changes nothing, so restoring the
                // default from the other handlers does not set Dirty.
                if (selected != null && HasChanged(dsvm.DefaultSpeaker, selected))
                {
                    dsvm.DefaultSpeaker.Id = selected.Id;
                    dsvm.DefaultSpeaker.Moniker = selected.Moniker;
                    dsvm.DefaultSpeaker.Name = selected.Name;
                    dsvm.Dirty = true;
                }
            }
        }

        private static bool HasChanged(SpeakerDevice sd, DefaultAudio da)
        {
            // All three fields must match for the pick to count as unchanged. string.Equals treats
            // null as equal to null but not to an empty string.
            return !string.Equals(sd.Id, da.Id)
                || !string.Equals(sd.Moniker, da.Moniker)
                || !string.Equals(sd.Name, da.Name);
        }
    }
}
