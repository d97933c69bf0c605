/*
 * A bindable IP address entry. Selected, SelectedColor and Available raise change notifications
 * through ReactiveUI, while Ip is a plain property with no notification. Equality, hashing and
 * ordering all rest on the Ip text alone, and both Equals and CompareTo also accept a bare string.
 */
using ReactiveUI;
using System;
using System.Windows.Media;

namespace Fennedor.Reactiv.Models.Settings.System.RemoteConnect
{
    public class IpAddressModel : ReactiveObject, IComparable
    {
        // ———————————————————————————————————————————————————————
        // STORAGE
        private bool selected = false;

        /// <summary>
        /// Starts transparent, and no code in this class changes it when Selected changes.
        /// </summary>
        private Brush _SelectedColor = Brushes.Transparent;
        private bool available = true;

        // ———————————————————————————————————————————————————————
        // PUBLIC PROPERTIES
        public IpAddressModel(string ip = "", bool selected = false)
        {
            this.Ip = ip;
            this.Selected = selected;
        }

        public string Ip { get; set; }
        public bool Selected
        {
            get => selected;
            set => this.RaiseAndSetIfChanged(ref selected, value);
        }

        public Brush SelectedColor
        {
            get => _SelectedColor;
            set => this.RaiseAndSetIfChanged(ref _SelectedColor, value);
        }

        public bool Available
        {
            get => available;
            set => this.RaiseAndSetIfChanged(ref available, value);
        }

        public int CompareTo(object obj)
        {
            if (obj is IpAddressModel)
            {
                var c = obj as IpAddressModel;
                return Ip.CompareTo(c.Ip);
            }
            else if (obj is string)
            {
                var c = obj as string;
                return Ip.CompareTo(c);
            }
            else
            {
                // Any other argument, null included, throws.
                throw new NotSupportedException();
            }
        }

        public override bool Equals(object obj)
        {
            if (obj is IpAddressModel)
            {
                return (obj as IpAddressModel).Ip.Equals(this.Ip);
            }
            else if (obj is string)
            {
                // Matching a bare string lets a list of models be searched by address text.
                return (obj as string).Equals(this.Ip);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// The hash comes from Ip, so instances that are equal under Equals share a hash.
        /// </summary>
        public override int GetHashCode() => this.Ip.GetHashCode();
        public override string ToString()
        {
            return $"IP={this.Ip}, Available={this.Available}, Selected={this.Selected}";
        }
    }
}
