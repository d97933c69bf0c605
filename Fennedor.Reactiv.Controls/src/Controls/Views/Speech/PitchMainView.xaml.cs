/*
 * Restores the saved speech layout when the view loads by checking the matching layout button. It
 * forwards recent-speech double-clicks and single dropped files to SpeechMenuViewModel. A touch-up
 * anywhere in the grid hides the overlays of every background image, and a popup can be anchored
 * next to a user background entry or centred on its list. The selectors below give non-selectable
 * background entries the add-button look, and the small item classes feed the fixed lists declared
 * on the view.
 */
using NLog.Layouts;
using ReactiveUI;
using Splat;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using WpfKb.Controls;
using WpfKb.Fuzzy;
using static System.Net.Mime.MediaTypeNames;
using System.Windows.Documents;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using Fennedor.Services;
using Fennedor.Reactiv.Resources;
using Fennedor.Helpers;
using System.Windows.Controls;
using Fennedor.Reactiv.ViewModels.Speech;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.ViewModels;
using System.IO;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Models;
using FluidKit.Layout;
using FluidKit.Controls;
using System.Windows.Controls.Primitives;

namespace Fennedor.Reactiv.Controls.Views.Speech;

/// <summary>
/// Interaction logic for PitchMainView.xaml
/// </summary>
public partial class PitchMainView : UserControl
{
    /// <summary>
    /// Six entries with identical Image, Path and Date values; Date carries a newline so it renders
    /// on two lines.
    /// </summary>
    public List<RecentlyOpenedItem> RecentlyOpenedItems { get; set; } = new List<RecentlyOpenedItem>() {
        new RecentlyOpenedItem(){
            Date = "18/08/2022 \n 5:47 PM",
            Image = "test",
            Path = "https://images.sftcdn.net/images/t_app-cover-l,f_auto/p/bb01e9ac-96bf-11e6-96e0-00163ed833e7/1945743418/microsoft-powerpoint-Microsoft%20PowerPoint-1.png"
        },
        new RecentlyOpenedItem(){
            Date = "18/08/2022 \n 5:47 PM",
            Image = "test",
            Path = "https://images.sftcdn.net/images/t_app-cover-l,f_auto/p/bb01e9ac-96bf-11e6-96e0-00163ed833e7/1945743418/microsoft-powerpoint-Microsoft%20PowerPoint-1.png"
        },
        new RecentlyOpenedItem(){
            Date = "18/08/2022 \n 5:47 PM",
            Image = "test",
            Path = "https://images.sftcdn.net/images/t_app-cover-l,f_auto/p/bb01e9ac-96bf-11e6-96e0-00163ed833e7/1945743418/microsoft-powerpoint-Microsoft%20PowerPoint-1.png"
        },
        new RecentlyOpenedItem(){
            Date = "18/08/2022 \n 5:47 PM",
            Image = "test",
            Path = "https://images.sftcdn.net/images/t_app-cover-l,f_auto/p/bb01e9ac-96bf-11e6-96e0-00163ed833e7/1945743418/microsoft-powerpoint-Microsoft%20PowerPoint-1.png"
        },
        new RecentlyOpenedItem(){
            Date = "18/08/2022 \n 5:47 PM",
            Image = "test",
            Path = "https://images.sftcdn.net/images/t_app-cover-l,f_auto/p/bb01e9ac-96bf-11e6-96e0-00163ed833e7/1945743418/microsoft-powerpoint-Microsoft%20PowerPoint-1.png"
        },
        new RecentlyOpenedItem(){
            Date = "18/08/2022 \n 5:47 PM",
            Image = "test",
            Path = "https://images.sftcdn.net/images/t_app-cover-l,f_auto/p/bb01e9ac-96bf-11e6-96e0-00163ed833e7/1945743418/microsoft-powerpoint-Microsoft%20PowerPoint-1.png"
        }
    };

    /// <summary>
    /// The BackgroundSelectBtn entry comes first, followed by seven BackgroundItem entries that
    /// cycle through three image paths.
    /// </summary>
    public List<IBackgroundItem> Backgrounds { get; set; } = new List<IBackgroundItem>() {
        new BackgroundSelectBtn(),
        new BackgroundItem(){
            Path = "https://images.unsplash.com/photo-1574169208507-84376144848b?ixlib=rb-1.2.1&ixid=MnwxMjA3fDB8MHxwaG90by1wYWdlfHx8fGVufDB8fHx8&auto=format&fit=crop&w=879&q=80"
        },
        new BackgroundItem(){
            Path = "https://images.unsplash.com/photo-1618005182384-a83a8bd57fbe?ixlib=rb-1.2.1&ixid=MnwxMjA3fDB8MHxwaG90by1wYWdlfHx8fGVufDB8fHx8&auto=format&fit=crop&w=1064&q=80"
        },
        new BackgroundItem(){
            Path = "https://images.unsplash.com/photo-1541701494587-cb58502866ab?ixlib=rb-1.2.1&ixid=MnwxMjA3fDB8MHxwaG90by1wYWdlfHx8fGVufDB8fHx8&auto=format&fit=crop&w=1170&q=80"
        },
        new BackgroundItem(){
            Path = "https://images.unsplash.com/photo-1574169208507-84376144848b?ixlib=rb-1.2.1&ixid=MnwxMjA3fDB8MHxwaG90by1wYWdlfHx8fGVufDB8fHx8&auto=format&fit=crop&w=879&q=80"
        },
        new BackgroundItem(){
            Path = "https://images.unsplash.com/photo-1618005182384-a83a8bd57fbe?ixlib=rb-1.2.1&ixid=MnwxMjA3fDB8MHxwaG90by1wYWdlfHx8fGVufDB8fHx8&auto=format&fit=crop&w=1064&q=80"
        },
        new BackgroundItem(){
            Path = "https://images.unsplash.com/photo-1541701494587-cb58502866ab?ixlib=rb-1.2.1&ixid=MnwxMjA3fDB8MHxwaG90by1wYWdlfHx8fGVufDB8fHx8&auto=format&fit=crop&w=1170&q=80"
        },
        new BackgroundItem(){
            Path = "https://images.unsplash.com/photo-1574169208507-84376144848b?ixlib=rb-1.2.1&ixid=MnwxMjA3fDB8MHxwaG90by1wYWdlfHx8fGVufDB8fHx8&auto=format&fit=crop&w=879&q=80"
        }
    };
    /// <summary>
    /// Uses the same three paths as Backgrounds, with five entries and no select-button entry.
    /// </summary>
    public List<IBackgroundItem> Backgrounds2 { get; set; } = new List<IBackgroundItem>() {
        new BackgroundItem(){
            Path = "https://images.unsplash.com/photo-1618005182384-a83a8bd57fbe?ixlib=rb-1.2.1&ixid=MnwxMjA3fDB8MHxwaG90by1wYWdlfHx8fGVufDB8fHx8&auto=format&fit=crop&w=1064&q=80"
        },
        new BackgroundItem(){
            Path = "https://images.unsplash.com/photo-1541701494587-cb58502866ab?ixlib=rb-1.2.1&ixid=MnwxMjA3fDB8MHxwaG90by1wYWdlfHx8fGVufDB8fHx8&auto=format&fit=crop&w=1170&q=80"
        },
        new BackgroundItem(){
            Path = "https://images.unsplash.com/photo-1574169208507-84376144848b?ixlib=rb-1.2.1&ixid=MnwxMjA3fDB8MHxwaG90by1wYWdlfHx8fGVufDB8fHx8&auto=format&fit=crop&w=879&q=80"
        },
        new BackgroundItem(){
            Path = "https://images.unsplash.com/photo-1618005182384-a83a8bd57fbe?ixlib=rb-1.2.1&ixid=MnwxMjA3fDB8MHxwaG90by1wYWdlfHx8fGVufDB8fHx8&auto=format&fit=crop&w=1064&q=80"
        },
        new BackgroundItem(){
            Path = "https://images.unsplash.com/photo-1541701494587-cb58502866ab?ixlib=rb-1.2.1&ixid=MnwxMjA3fDB8MHxwaG90by1wYWdlfHx8fGVufDB8fHx8&auto=format&fit=crop&w=1170&q=80"
        }
    };
    public PitchMainView()
    {
        InitializeComponent();

        // Loaded can fire more than once when the control leaves and re-enters the visual tree, so
        // the saved layout is reapplied each time.
        this.Loaded += PitchMainView_Loaded;
    }

    private void PitchMainView_Loaded(object sender, RoutedEventArgs e)
    {
        var p = Locator.Current.GetService<PlayerSettings>();

        // Nothing happens unless DataContext is a SpeechMenuViewModel and a PlayerSettings service
        // is registered; the view model's selections are reset only after both checks pass.
        if(DataContext is SpeechMenuViewModel vm)
        {
            if (p == null)
                return;

            vm.ResetSelections();

            // Maps the saved alignment to its button, e.g. CamLeftBG checks
            // PITCH_LayoutSelection_BGCamLeft; any value without a case falls back to the CamLeft
            // button.
            switch (p.RecentSpeechAlignment)
            {
                case SpeechAlignType.JustCamera:
                    PITCH_LayoutSelection_JustCamera.IsChecked = true;
                    break;
                case SpeechAlignType.JustMedia:
                    PITCH_LayoutSelection_JustMedia.IsChecked = true;
                    break;
                case SpeechAlignType.CamTopLeft:
                    PITCH_LayoutSelection_CamTopLeft.IsChecked = true;
                    break;
                case SpeechAlignType.CamTopRight:
                    PITCH_LayoutSelection_CamTopRight.IsChecked = true;
                    break;
                case SpeechAlignType.CamLeft:
                    PITCH_LayoutSelection_CamLeft.IsChecked = true;
                    break;
                case SpeechAlignType.CamRight:
                    PITCH_LayoutSelection_CamRight.IsChecked = true;
                    break;
                case SpeechAlignType.CamLeftBG:
                    PITCH_LayoutSelection_BGCamLeft.IsChecked = true;
                    break;
                case SpeechAlignType.CamRightBG:
                    PITCH_LayoutSelection_BGCamRight.IsChecked = true;
                    break;
                default:
                    PITCH_LayoutSelection_CamLeft.IsChecked = true;
                    break;
            }
        }
    }

    private void RecentSpeeches_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var viewModel = (DataContext as ViewModels.Speech.SpeechMenuViewModel);
        var selectedRecentSpeech = (e.OriginalSource as FrameworkElement).DataContext as SpeechModel;
        // The pick is assigned first and then read back, so the command runs only when the view
        // model kept that same item. A double-click on an element whose DataContext is not a
        // SpeechModel assigns null and runs nothing.
        viewModel.SelectedRecentSpeech = selectedRecentSpeech;
        if (selectedRecentSpeech is not null && viewModel is not null && selectedRecentSpeech == viewModel.SelectedRecentSpeech)
        {
            // Subscribing is what starts the ReactiveCommand, and the empty error handler keeps a
            // failing execution from being rethrown here.
            viewModel.SelectRecentSpeechCommand.Execute().Subscribe(_ => { }, _ => { });
        }
    }

    private void Grid_PreviewTouchUp(object sender, TouchEventArgs e)
    {   
        // As a tunnelling preview event this runs before the touched child's own handlers,
        // clearing overlays on every user and default background item.
        if (DataContext is ViewModels.Speech.SpeechMenuViewModel vm)
        {
            foreach (var item in vm.UserBackgroundImages)
            {
                item.ShowOverlays = false;
            }
            foreach (var item in vm.DefaultBackgrounds)
            {
                item.ShowOverlays = false;
            }
        }
    }

    private async void LobbyFileDrop(object sender, DragEventArgs e)
    {
        if (DataContext is not SpeechMenuViewModel vm)
            return;

        // Only file drops are handled; other data formats are ignored without feedback.
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
            // When the helper rejects the drop as not a single file, the user gets a message box
            // and nothing loads.
            if (!WorkspaceHelper.IsSingleFile(files))
            {
                var messageBox = Locator.Current.GetService<IStandardMessageBoxService>();
                await messageBox.ShowMessageBoxAsync(NonTranslatedStrings.DragAndDropSingleFile, NonTranslatedStrings.ReactivPITCH,
                    StandardMessageBoxButton.OK, true);
                return;
            }

            var newFile = files?.Length > 0 ? files[0] : null;
            // GetExtension keeps the leading dot, e.g. "notes.txt" gives ".txt", and that string
            // is matched against the supported list; a file with an unlisted extension is dropped
            // silently.
            string ext = Path.GetExtension(newFile);
            if (!ReactivSuite.SupportedFiles.Contains(ext))
            {
                return;
            }

            vm.LoadPitchFromFile(newFile);
        }
    }
    public Task ShowBackgroundMediaFreemiumPopup(SpeechMenuViewModel.BackgroundImage? backgroundImage)
    {
        // A null image anchors to the first entry; otherwise the image's index in the list is
        // used.
        var bgIndex = backgroundImage == null ? 0 : UserBgListView.Items.IndexOf(backgroundImage);
        // ContainerFromIndex returns null when no container exists for that index, for example
        // under virtualization. In that case the popup centres on the list view instead of opening
        // to the right of the entry.
        var container = (UserBgListView.ItemContainerGenerator.ContainerFromIndex(bgIndex) as ListViewItem);
        // The localized heading text is set only in the null case; a specific image gets a popup
        // with no Text.
        var text = backgroundImage == null ? LocalizationProviderHelper.GetLocalizedValue<String>("BackgroundMedia") : null;
        var placementTarget = (FrameworkElement)container ?? UserBgListView;
        var placementMode = container != null ? PlacementMode.Right : PlacementMode.Center;

        var freemiumPopupDialog = new FreemiumPopupDialog
        {
            Text = text,
            Placement = placementMode,
            PlacementTarget = placementTarget
        };

        // The caller receives the popup's ShowAsync task unchanged.
        return freemiumPopupDialog.ShowAsync();
    }
}

/// <summary>
/// Chooses ButtonStyle for BackgroundImage entries that are not selectable, and ItemStyle for
/// everything else, including items of any other type.
/// </summary>
public class BGStyleSelector : StyleSelector
{
    public Style ButtonStyle { get; set; }
    public Style ItemStyle { get; set; }
    public override Style SelectStyle(object item, DependencyObject container)
    {
        if (item is SpeechMenuViewModel.BackgroundImage viewModel && !viewModel.IsSelectable)
            return ButtonStyle;
        return ItemStyle;
    }
}
public class UserDerfinedBGDataTemplateSelector : DataTemplateSelector
{
    /// <summary>
    /// Applies the same rule as BGStyleSelector, but to templates looked up by key through the
    /// container's resource chain. FindResource throws if a key cannot be resolved, and a container
    /// that is not a FrameworkElement yields null.
    /// </summary>
    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
        FrameworkElement element = container as FrameworkElement;
        if (item is SpeechMenuViewModel.BackgroundImage viewModel && !viewModel.IsSelectable)
            return element?.FindResource("BgSelectionAddNewButtonTemplate") as DataTemplate;
        return element?.FindResource("BgItemTemplate") as DataTemplate;
    }
}

/// <summary>
/// Has no members; its type alone marks the select-button slot at the head of Backgrounds.
/// </summary>
public class BackgroundSelectBtn : IBackgroundItem { }

public class BackgroundItem : IBackgroundItem
{
    public string Path { get; set; }
}

public class RecentlyOpenedItem
{
    public string Image { get; set; }
    public string Path { get; set; }
    public string Date { get; set; }
}
