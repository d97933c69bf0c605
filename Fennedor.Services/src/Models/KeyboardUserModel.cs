/*
 * Serializable record of a keyboard user: its name, last sign-on time, and an IP address and port.
 */
using System;

namespace Fennedor.Services.Models
{
    [System.Serializable]
    public class KeyboardUserModel
    {
        public string Name { get; set; }
        public DateTime LastSignOnTime { get; set; }
        public string IPAddress { get; set; }
        public int Port { get; set; }
    }
}
