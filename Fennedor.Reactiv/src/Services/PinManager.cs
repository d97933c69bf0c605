using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Security.Cryptography;
using System.Windows.Threading;
using Fennedor.Reactiv.ViewModels;
using Splat;

namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// One PIN is shared by every registered client. It stays the same until the last client
    /// releases it, the PIN overlay is hidden, or the manager is disposed.
    /// </summary>
    public sealed class PinManager : IDisposable
    {
        public PinManager()
        {
            _helpOverlayViewModel = Splat.Locator.Current.GetService<HelpOverlayViewModel>();
            // Hiding the overlay while it is in ScreenMirrorPin mode drops all clients and forces
            // a fresh PIN.
            _disposable = _helpOverlayViewModel.WhenAnyValue(x => x.VisibilityEnum, x => x.ShowHelpOverlay)
                .Where(x => x.Item1 == HelpOverlayVisEnum.ScreenMirrorPin)
                .Subscribe(x =>
                {
                    if (x.Item2 == false)
                    {
                        lock (_lock) { ResetPin(); }
                    }
                });
        }
        private IDisposable _disposable;
        private DispatcherTimer _timer;
        private readonly object _lock = new object();
        private static readonly RandomNumberGenerator _rng = RandomNumberGenerator.Create();
        private readonly HashSet<string> _clients = new HashSet<string>();
        /// <summary>
        /// -1 means no PIN has been issued; issued PINs are 0 to 9999.
        /// </summary>
        private int _pin = -1;
        private readonly HelpOverlayViewModel _helpOverlayViewModel;


        /// <summary>
        /// Retrieves the current PIN code. The PIN code will not change during the "lifetime" of a particular client.
        /// </summary>
        /// <param name="clientId">Must be a uniquely identifiable string, such as an IP address or a MAC address.</param>
        /// <returns>PIN code between 0 and 9999.</returns>
        public int GetPin(string clientId)
        {
            if (string.IsNullOrWhiteSpace(clientId))
                throw new ArgumentException("Client ID must be provided.", nameof(clientId));

            lock (_lock)
            {
                // Only the first caller after a reset draws a PIN. Re-adding an existing client
                // changes nothing, so one release undoes any number of GetPin calls.
                if (_pin == -1)
                    _pin = NextPin();
                _clients.Add(clientId);
                return _pin;
            }
        }

        private static int NextPin()
        {
            var bytes = new byte[4];
            uint value;
            do
            {
                _rng.GetBytes(bytes);
                value = BitConverter.ToUInt32(bytes, 0);
            } while (value >= uint.MaxValue - (uint.MaxValue % 10000));
            return (int)(value % 10000);
        }


        /// <summary>
        /// Client with the specified <paramref name="clientId"/> must call this method to release the PIN code.
        /// </summary>
        /// <param name="clientId">Must be a uniquely identifiable string, such as an IP address or a MAC address</param>
        /// <returns>true if no clients remain and the PIN code was reset; otherwise false.</returns>
        public bool ReleasePin(string clientId)
        {
            if (string.IsNullOrWhiteSpace(clientId))
                throw new ArgumentException("Client ID must be provided.", nameof(clientId));

            lock (_lock)
            {
                // If no clients remain, the PIN resets, even when this ID was never registered.
                _clients.Remove(clientId);          // always unregister
                if (_clients.Count == 0)
                {
                    ResetPin();
                    return true;
                }
            }
            return false;
        }

        private void ResetTimer()
        {
            _timer?.Stop();                                    // guard double-start
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            _timer.Tick += (_, __) =>
            {
                lock (_lock)
                {
                    _timer.Stop();
                    _timer = null;
                    if (_clients.Count == 0) ResetPin();
                }
            };
            _timer.Start();
        }

        private void ResetPin()
        {
            _pin = -1;
            _clients.Clear();
            _timer?.Stop();
            _timer = null;
        }

        public void Dispose()
        {
            // Unsubscribing first stops overlay changes from resetting state after disposal.
            _disposable?.Dispose();
            lock (_lock) { ResetPin(); }
        }
    }
}
