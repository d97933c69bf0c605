using System;
using System.ComponentModel;
using ReactiveUI;

namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// Identity of an audio device as saved in the settings: the id, the system moniker and the
    /// name shown to the user.
    /// </summary>
    public interface IAudioDeviceId
    {
        string Id { get; }

        string Moniker { get; }

        string Name { get; }
    }

    /// <summary>
    /// Identity of a video device as saved in the settings.
    /// </summary>
    public interface IVideoDeviceId
    {
        string Id { get; }

        string Moniker { get; }

        string Name { get; }
    }

    /// <summary>
    /// Monikers with a meaning of their own: "default" follows the system default device, "none"
    /// selects no device. An empty moniker means nothing has been chosen yet.
    /// </summary>
    public static class SpecialMoniker
    {
        public const string Default = "{default}";

        public const string None = "{none}";

        public static bool IsDefault(string moniker) => string.Equals(moniker, Default, StringComparison.OrdinalIgnoreCase);

        public static bool IsNone(string moniker) => string.IsNullOrEmpty(moniker) || string.Equals(moniker, None, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A slot has a setting when a moniker was chosen, including the special ones.
        /// </summary>
        public static bool HasSetting(string moniker) => !string.IsNullOrEmpty(moniker);

        /// <summary>
        /// The name to show for a device slot: the localized word for the special monikers, the
        /// device name otherwise.
        /// </summary>
        public static string GetDisplayName(string moniker, string name)
        {
            if (IsDefault(moniker))
                return Fennedor.Helpers.LocalizationProviderHelper.GetLocalizedValue<string>("Default") ?? "Default";
            if (string.Equals(moniker, None, StringComparison.OrdinalIgnoreCase))
                return Fennedor.Helpers.LocalizationProviderHelper.GetLocalizedValue<string>("None") ?? "None";
            return name ?? string.Empty;
        }

        public static IObservable<string> CreateDisplayNameObservable<T>(T device) where T : class, IAudioDeviceId, INotifyPropertyChanged
        {
            return device.WhenAnyValue(x => x.Moniker, x => x.Name, GetDisplayName);
        }
    }
}
