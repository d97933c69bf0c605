/*
 * Data classes that Newtonsoft.Json fills from tour video settings. The root holds a prefix, a
 * suffix and one TourItem list for each screen or dialog section. Each item carries a name, a
 * type, a YouTube id and a revision number.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Fennedor.Reactiv.ViewModels.Dialogs
{
    public class TourItem
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string YoutubeID { get; set; }

        /// <summary>
        /// Stays 0 when the JSON item has no value for it.
        /// </summary>
        public int TourRevision { get; set; }

    }

    public class Tour_YoutubeLinkModel
    {
        /// <summary>
        /// Maps the lowercase "prefix" key; the unattributed members are matched to JSON keys by
        /// their own names instead.
        /// </summary>
        [JsonProperty("prefix")]
        public string Prefix { get; set; }

        [JsonProperty("suffix")]
        public string Suffix { get; set; }


        /// <summary>
        /// These lists are public fields, which Json.NET fills by name; any section missing from
        /// the JSON stays null rather than empty.
        /// </summary>
        public List<TourItem> Home;
        public List<TourItem> Lobby_IWB;
        public List<TourItem> Lobby_PRO;
        public List<TourItem> Lobby_PITCH;
        public List<TourItem> Workspace_STAGE;
        public List<TourItem> Workspace_SCRIBBLE;
        public List<TourItem> Workspace_PITCH;
        public List<TourItem> Workspace_LibraryTab;
        public List<TourItem> Workspace_DevicesTab;
        public List<TourItem> Workspace_CamerasTab;
        public List<TourItem> HomePage_1;
        public List<TourItem> STAGE_Lobby_1;
        public List<TourItem> SCRIBBLE_Lobby_1;
        public List<TourItem> STAGE_Workspace_1;
        public List<TourItem> SCRIBBLE_Workspace_1;
        public List<TourItem> PITCH_Lobby_General;
        public List<TourItem> PITCH_Lobby_1;
        public List<TourItem> PITCH_Lobby_2;
        public List<TourItem> PITCH_Lobby_3;
        public List<TourItem> PITCH_Workspace_1;
        public List<TourItem> PITCH_Workspace_2;
        public List<TourItem> BgEditor_1;
        public List<TourItem> AVCaptureDialogSettings_1;
        public List<TourItem> CameraDialogSettings_1;


    }
}
