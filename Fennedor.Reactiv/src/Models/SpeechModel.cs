/*
 * Describes one speech item as a reactive, JSON-serializable model: media and file types, item
 * path, device and camera monikers, thumbnail, page and seek position. Setting ItemPath also
 * refreshes DisplayPath through Workspace, so bound views see both values change together.
 * Properties marked JsonIgnore live only in memory and return to their defaults after loading.
 * These are the background image, display path, URL flag, visibility flags and busy and selection
 * flags. Equality and hashing depend only on ItemPath, so two instances with the same path count
 * as one item in sets and lookups.
 */
using System;
using Newtonsoft.Json;
using ReactiveUI;

using System.Windows;
using Fennedor.Helpers.IO;

namespace Fennedor.Reactiv.Models;

public class SpeechModel : ReactiveObject
{
    private string _BackgroundImage;
    [JsonIgnore]
    public string BackgroundImage
    {
        get => _BackgroundImage;
        set => this.RaiseAndSetIfChanged(ref _BackgroundImage, value);
    }

    private SpeechMediaType _MediaType;
    [JsonProperty]
    public SpeechMediaType MediaType
    {
        get => _MediaType;
        set => this.RaiseAndSetIfChanged(ref _MediaType, value);
    }

    private string _ItemPath;
    /// <summary>
    /// This is stored in JSON under the name FilePath, so renaming the property leaves saved files
    /// readable.
    /// </summary>
    [JsonProperty("FilePath")]
    public string ItemPath
    {
        get => _ItemPath;
        set
        {
            this.RaiseAndSetIfChanged(ref _ItemPath, value);
            // This runs on every set, even when the value is unchanged. DisplayPath raises its own
            // notification only if the computed text differs. Because Json.NET uses this setter,
            // loading FilePath also fills DisplayPath.
            DisplayPath = Workspace.GetDisplayPath(value); // Compute DisplayPath
        }
    }

    // New [JsonIgnore] property to handle Workspace DisplayPathMapping
    private string _DisplayPath;
    /// <summary>
    /// This is not serialized and is rebuilt from ItemPath whenever ItemPath is set, so a value
    /// assigned directly is overwritten by the next ItemPath change.
    /// </summary>
    [JsonIgnore]
    public string DisplayPath
    {
        get => _DisplayPath;
        set => this.RaiseAndSetIfChanged(ref _DisplayPath, value);
    }


    private string _DeviceMoniker;
    [JsonProperty]
    public string DeviceMoniker
    {
        get => _DeviceMoniker;
        set => this.RaiseAndSetIfChanged(ref _DeviceMoniker, value);
    }

    private string comboId;
    [JsonProperty]
    public string ComboId
    {
        get => comboId;
        set => this.RaiseAndSetIfChanged(ref comboId, value);
    }

    private string _CameraMoniker;
    [JsonProperty]
    public string CameraMoniker
    {
        get => _CameraMoniker;
        set => this.RaiseAndSetIfChanged(ref _CameraMoniker, value);
    }

    private string _Name;
    [JsonProperty]
    public string Name
    {
        get => _Name;
        set => this.RaiseAndSetIfChanged(ref _Name, value);
    }

    private string _ThumbnailPath;
    [JsonProperty]
    public string ThumbnailPath
    {
        get => _ThumbnailPath;
        set => this.RaiseAndSetIfChanged(ref _ThumbnailPath, value);
    }

    private bool _HasThumbnail;
    [JsonProperty]
    public bool HasThumbnail
    {
        get => _HasThumbnail;
        set => this.RaiseAndSetIfChanged(ref _HasThumbnail, value);
    }

    private bool _IsURL;
    [JsonIgnore]
    public bool IsURL
    {
        get => _IsURL;
        set => this.RaiseAndSetIfChanged(ref _IsURL, value);
    }

    private DateTime _LastOpened;
    [JsonProperty]
    public DateTime LastOpened
    {
        get => _LastOpened;
        set => this.RaiseAndSetIfChanged(ref _LastOpened, value);
    }

    private SpeechFileType _FileType;
    [JsonProperty]
    public SpeechFileType FileType
    {
        get => _FileType;
        set => this.RaiseAndSetIfChanged(ref _FileType, value);
    }

    private int _CurrentPage;
    [JsonProperty]
    public int CurrentPage
    {
        get => _CurrentPage;
        set => this.RaiseAndSetIfChanged(ref _CurrentPage, value);
    }

    private TimeSpan _CurrentSeekPosition = TimeSpan.Zero;
    [JsonProperty]
    public TimeSpan CurrentSeekPosition
    {
        get => _CurrentSeekPosition;
        set => this.RaiseAndSetIfChanged(ref _CurrentSeekPosition, value);
    }

    private bool _IsPublic;
    [JsonIgnore]
    public bool IsPublic
    {
        get => _IsPublic;
        set => this.RaiseAndSetIfChanged(ref _IsPublic, value);
    }

    /// <summary>
    /// This defaults to true and is not serialized, so every newly created or loaded item is shown
    /// in the tab until code clears the flag.
    /// </summary>
    private bool _ShowInTab = true;
    [JsonIgnore]
    public bool ShowInTab
    {
        get { return _ShowInTab; }
        set { this.RaiseAndSetIfChanged(ref _ShowInTab, value); }
    }

    private bool _IsBusy;
    [JsonIgnore]
    public bool IsBusy
    {
        get { return _IsBusy; }
        set { this.RaiseAndSetIfChanged(ref _IsBusy, value); }
    }

    private bool _IsSelectedForDoubleClick;
    [JsonIgnore]
    public bool IsSelectedForDoubleClick
    {
        get { return _IsSelectedForDoubleClick; }
        set { this.RaiseAndSetIfChanged(ref _IsSelectedForDoubleClick, value); }
    }

    /// <summary>
    /// Two SpeechModels are equal when their ItemPath strings match exactly (ordinal), whatever
    /// their other fields hold. For example, two items with the same path but different names are
    /// equal. Objects that are not SpeechModels fall back to the base Equals.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (obj is SpeechModel model)
        {
            return ItemPath == model.ItemPath;
        }

        return base.Equals(obj);
    }

    /// <summary>
    /// This matches Equals by hashing only ItemPath. A null path hashes to 0, and all items without
    /// a path also compare equal to each other.
    /// </summary>
    public override int GetHashCode() => ItemPath?.GetHashCode() ?? 0;

    public override string ToString()
    {
        return $"IsPublic={IsPublic}, ShowInTab={ShowInTab}, FilePath ={ItemPath}";
    }
}
