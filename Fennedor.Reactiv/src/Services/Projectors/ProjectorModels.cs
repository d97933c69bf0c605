/*
 * Holds the data that pass between the projector settings page and the PJLink service. The saved
 * record of a remembered projector is a plain JSON-serialisable object. The page's card is a
 * ReactiveUI object whose setters notify bindings. The remaining classes carry event payloads for
 * inputs, search progress and service availability.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using ReactiveUI;

namespace Fennedor.Reactiv.Services.Projectors
{
    /// <summary>
    /// A remembered projector as saved in the settings: its address, name and default input.
    /// </summary>
    public class CacheInfo
    {
        /// <summary>
        /// Json.NET builds saved entries through this constructor, matching JSON properties to
        /// parameters by name; a null or missing default input becomes an empty string, while
        /// address and name are kept as given, null included.
        /// </summary>
        [JsonConstructor]
        public CacheInfo(string ipAddress, string name, string defaultInput)
        {
            IpAddress = ipAddress;
            Name = name;
            DefaultInput = defaultInput ?? string.Empty;
        }

        public string IpAddress { get; set; }

        public string Name { get; set; }

        public string DefaultInput { get; set; }
    }

    /// <summary>
    /// A projector card in the settings page.
    /// </summary>
    public class ProjectorInfo : ReactiveObject
    {
        private string name;
        private InputsInfo inputs;
        private bool isSelected;
        private bool editingName;
        private bool isConnected;
        private bool isLoading;

        public ProjectorInfo(string ipAddress, string name)
        {
            IpAddress = ipAddress;
            // Fields are set directly here, so construction raises no change notifications.
            this.name = name;
        }

        public ProjectorInfo(string ipAddress, string name, InputsInfo inputs, bool isConnected)
            : this(ipAddress, name)
        {
            this.inputs = inputs;
            this.isConnected = isConnected;
        }

        /// <summary>
        /// The address is the card's fixed identity and, unlike every other property, cannot be
        /// changed.
        /// </summary>
        public string IpAddress { get; }

        /// <summary>
        /// RaiseAndSetIfChanged stores the value and raises PropertyChanged only when it differs
        /// from the current one, so bindings update only on real changes.
        /// </summary>
        public string Name { get => name; set => this.RaiseAndSetIfChanged(ref name, value); }

        public InputsInfo Inputs { get => inputs; set => this.RaiseAndSetIfChanged(ref inputs, value); }

        public bool IsSelected { get => isSelected; set => this.RaiseAndSetIfChanged(ref isSelected, value); }

        public bool EditingName { get => editingName; set => this.RaiseAndSetIfChanged(ref editingName, value); }

        public bool IsConnected { get => isConnected; set => this.RaiseAndSetIfChanged(ref isConnected, value); }

        public bool IsLoading { get => isLoading; set => this.RaiseAndSetIfChanged(ref isLoading, value); }
    }

    /// <summary>
    /// The inputs of one projector: names, PJLink codes and the selected one.
    /// </summary>
    public class InputsInfo : EventArgs
    {
        public InputsInfo(string ipAddress, List<string> inputNames, List<string> inputCommands, int selectedIndex)
        {
            IpAddress = ipAddress;
            // The lists are copied, so later changes to the caller's lists don't reach this
            // object; a null list becomes an empty one.
            InputNames = new List<string>(inputNames ?? new List<string>());
            InputCommands = new List<string>(inputCommands ?? new List<string>());
            // The index is not checked against the lists, so it may point outside them.
            SelectedIndex = selectedIndex;
        }

        public string IpAddress { get; }

        public List<string> InputNames { get; }

        public List<string> InputCommands { get; }

        public int SelectedIndex { get; set; }
    }

    /// <summary>
    /// Event payload for one progress step of a projector search.
    /// </summary>
    public class ProjectorProgress : EventArgs
    {
        public ProjectorProgress(int progress)
        {
            Progress = progress;
        }

        /// <summary>
        /// Percent of the network search done; 100 when it has finished.
        /// </summary>
        public int Progress { get; }
    }

    /// <summary>
    /// Event payload saying whether the projector search can be offered.
    /// </summary>
    public class ServiceAvailableArgs : EventArgs
    {
        public ServiceAvailableArgs(bool isAvailable)
        {
            IsAvailable = isAvailable;
        }

        public bool IsAvailable { get; }
    }
}
