using System;
using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels.Settings
{
    /// <summary>
    /// Settings page for the motorised video stand: the view calls MoveUp/MoveDown once per press
    /// and every 50 ms while a button is held. No driver for the stand is part of the code, so
    /// the page keeps the stand's position itself, one step per call, between Minimum and Maximum.
    /// </summary>
    public class VideoStandControlSettingsViewModel : SettingsSelectionBase
    {
        public const int Minimum = 0;
        public const int Maximum = 100;

        public VideoStandControlSettingsViewModel(PlayerSettings playerSettings)
            : base(playerSettings, "VideoStand", "VideoStand", false)
        {
        }

        private int position;
        public int Position
        {
            get => position;
            private set => this.RaiseAndSetIfChanged(ref position, value);
        }

        public void MoveUp()
        {
            Position = Math.Min(Maximum, Position + 1);
        }

        public void MoveDown()
        {
            Position = Math.Max(Minimum, Position - 1);
        }
    }
}
