using DynamicData;
using ReactiveUI;
using Splat;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using Fennedor.Extensions;
using Fennedor.Helpers;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.Services;
using Fennedor.Services;
using Fennedor.Services.Tools;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// Plain data for one sign-in background video. Paths are stored as given and are not checked
    /// to exist.
    /// </summary>
    public class BackgroundVideo
    {
        public BackgroundVideo(string thumbnailPath, string videoPath, int index)
        {
            this.ThumbnailPath = thumbnailPath;
            this.VideoPath = videoPath;
            // Index comes from the caller. Nothing here keeps it unique or in range for random
            // selection.
            this.Index = index;
        }
        #region props
        /// <summary>
        /// Returns thumbnails of each background video to be used to show preview in settings
        /// </summary>
        public string ThumbnailPath { get; set; }
        /// <summary>
        /// Returns video which to be used as a background
        /// </summary>
        public string VideoPath { get; set; }
        /// <summary>
        /// Index of video , used when selecting random video
        /// </summary>
        public int Index { get; set; }
        #endregion
    }
}
