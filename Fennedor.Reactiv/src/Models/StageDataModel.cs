using System;
using System.Collections.Generic;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Models
{
    /// <summary>
    /// The Stage's data file of a workspace (ReactivSuite.GetStageDataFilePath), JSON with type
    /// names (TypeNameHandling.Auto) so each item comes back as its own view model type; the
    /// counterpart of ScribbleDataModel. Written from its callers (Presentation.GetStageMediaFiles).
    /// </summary>
    public class StageDataModel
    {
        public List<StageSheetModel> Sheets { get; set; } = new List<StageSheetModel>();
    }

    /// <summary>One stage sheet: the items placed on it.</summary>
    public class StageSheetModel
    {
        public List<MediaItemViewModel> MediaItems { get; set; } = new List<MediaItemViewModel>();
    }
}
