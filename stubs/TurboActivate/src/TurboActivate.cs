// Stand-in for the TurboActivate licensing library: the members the app calls, no activation
// server behind it. This machine is never activated: IsActivated and IsGenuine answer false,
// Activate is refused, and the calls that need an activation throw NotActivatedException.
using System;

namespace wyDay.TurboActivate
{
    public class TurboActivateException : Exception
    {
        public TurboActivateException(string message) : base(message) { }
    }

    public class InvalidProductKeyException : TurboActivateException
    {
        public InvalidProductKeyException() : base("The product key is invalid or there's no product key.") { }
    }

    public class NotActivatedException : TurboActivateException
    {
        public NotActivatedException() : base("The product needs to be activated.") { }
    }

    public class AlreadyActivatedException : TurboActivateException
    {
        public AlreadyActivatedException() : base("The product is already activated.") { }
    }

    public class EnableNetworkAdaptersException : TurboActivateException
    {
        public EnableNetworkAdaptersException() : base("The network adapters must be enabled.") { }
    }

    public class ActivationRefusedException : TurboActivateException
    {
        public ActivationRefusedException() : base("The activation server refused the activation.") { }
    }

    public class TurboActivate
    {
        private string productKey;

        public TurboActivate(string versionGuid)
        {
            VersionGuid = versionGuid;
        }

        public string VersionGuid { get; }

        /// <summary>Releases the library; nothing is held here.</summary>
        public static void Cleanup()
        {
        }

        public bool IsActivated()
        {
            return false;
        }

        public bool IsGenuine()
        {
            return false;
        }

        /// <summary>
        /// Checks a key's form and keeps it for this run. Returns false for a key of the wrong form.
        /// </summary>
        public bool CheckAndSavePKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return false;
            string plain = key.Replace("-", "");
            if (plain.Length != 28)
                return false;
            foreach (char c in plain)
                if (!char.IsLetterOrDigit(c))
                    return false;
            productKey = key;
            return true;
        }

        /// <summary>
        /// The saved product key, or null when none was saved.
        /// </summary>
        public string GetPKey(bool useCache = false)
        {
            return productKey;
        }

        /// <summary>
        /// Online activation: refused, there is no activation server.
        /// </summary>
        public void Activate(string extraData = null)
        {
            if (productKey == null)
                throw new InvalidProductKeyException();
            throw new ActivationRefusedException();
        }

        /// <summary>
        /// A value stored with the activation: none without one.
        /// </summary>
        public string GetFeatureValue(string name)
        {
            throw new NotActivatedException();
        }

        /// <summary>
        /// Writes the offline deactivation request: needs an activation.
        /// </summary>
        public string DeactivationRequestToString(string extraData)
        {
            if (productKey == null)
                throw new InvalidProductKeyException();
            throw new NotActivatedException();
        }
    }
}
