using Fennedor.Reactiv.Services;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// One entry of the default microphone/speaker lists: a device's id, moniker and name, or the
    /// "follow the system default" entry (SpecialMoniker.Default).
    /// </summary>
    public class DefaultAudio : IAudioDeviceId
    {
        public DefaultAudio(string id, string moniker, string name)
        {
            Id = id;
            Moniker = moniker;
            Name = name;
        }

        public string Id { get; }

        public string Moniker { get; }

        public string Name { get; }

        public override string ToString() => Name;
    }
}
