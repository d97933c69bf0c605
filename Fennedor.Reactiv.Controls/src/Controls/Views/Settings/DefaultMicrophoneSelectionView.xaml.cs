/*
 * Keeps a microphone list and the selection view model's default microphone in agreement. When the
 * list loads, or items change while nothing is selected, the stored default is looked up by
 * moniker and made the selection. When the user picks an entry, its id, moniker and name are
 * copied into the default and the view model is flagged dirty. Each handler reads the view model
 * from DataContext and does nothing if that is null or of another type.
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
    /// Interaction logic for DefaultMicrophoneSelectionView.xaml
    /// </summary>
    public partial class DefaultMicrophoneSelectionView : UserControl
    {
        public DefaultMicrophoneSelectionView()
        {
            InitializeComponent();
            ((INotifyCollectionChanged)List.Items).CollectionChanged += List_CollectionChanged;
        }

        private void List_Loaded(object sender, RoutedEventArgs e)
        {
            DefaultMicrophoneSelectionViewModel dsvm = DataContext as DefaultMicrophoneSelectionViewModel;
            if (dsvm != null)
            {
                // Re-selects the stored default by moniker; what FindSelection returns for an
                // unmatched moniker is up to the view model.
                dsvm.SelectedMicrophone = dsvm.FindSelection(dsvm.DefaultMicrophone.Moniker);
            }
        }

        private void List_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            DefaultMicrophoneSelectionViewModel dsvm = DataContext as DefaultMicrophoneSelectionViewModel;
            // Acts only while nothing is selected, so items added after loading do not replace a
            // choice already made.
            if (dsvm != null && dsvm.SelectedMicrophone == null)
            {
                dsvm.SelectedMicrophone = dsvm.FindSelection(dsvm.DefaultMicrophone.Moniker);
            }
        }

        private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DefaultMicrophoneSelectionViewModel dsvm = DataContext as DefaultMicrophoneSelectionViewModel;
            if (dsvm != null)
            {
                DefaultAudio selected = List.SelectedItem as DefaultAudio;
                // When the pick already equals the stored default, nothing is copied and Dirty
                // stays unset, so re-selecting the default is not treated as an edit.
                if (selected != null && HasChanged(dsvm.DefaultMicrophone, selected))
                {
                    dsvm.DefaultMicrophone.Id = selected.Id;
                    dsvm.DefaultMicrophone.Moniker = selected.Moniker;
                    dsvm.DefaultMicrophone.Name = selected.Name;
                    dsvm.Dirty = true;
                }
            }
        }

        /// <summary>
        /// Compares the fields ordinally and treats two nulls as equal. For example, an entry whose
        /// Moniker is null still matches a default whose Moniker is null, as long as Id and Name
        /// also agree.
        /// </summary>
        private static bool HasChanged(MicrophoneDevice md, DefaultAudio da)
        {
            return !string.Equals(md.Id, da.Id)
                || !string.Equals(md.Moniker, da.Moniker)
                || !string.Equals(md.Name, da.Name);
        }
    }
}
