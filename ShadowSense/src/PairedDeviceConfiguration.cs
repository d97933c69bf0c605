/*
 * Describes a serial port to use. SerialPortConfiguration pairs a port name and an open flag with
 * a PortConfiguration, whose Equals compares all the line settings and both timeouts field by
 * field.
 */
using System.IO.Ports;

namespace ShadowSense
{
    public class SerialPortConfiguration
    {
        public SerialPortConfiguration()
        {
        }

        /// <summary>
        /// Naming a port also marks it to be opened; the parameterless form leaves Name null and
        /// OpenPort false.
        /// </summary>
        public SerialPortConfiguration(string name)
        {
            this.Name = name;
            this.OpenPort = true;
        }

        public string Name { get; set; }

        public bool OpenPort { get; set; }

        public PortConfiguration PortConfiguration { get; set; }
    }

    public class PortConfiguration : System.IEquatable<PortConfiguration>
    {
        public BaudRates BaudRate { get; set; }

        public Parity Parity { get; set; }

        public int DataBits { get; set; }

        public StopBits StopBits { get; set; }

        public Handshake Handshake { get; set; }

        public bool Equals(PortConfiguration other)
        {
            return this.BaudRate == other.BaudRate && this.Parity == other.Parity && this.DataBits == other.DataBits && this.StopBits == other.StopBits && this.Handshake == other.Handshake && this.ReadTimeout == other.ReadTimeout && this.WriteTimeout == other.WriteTimeout;
        }

        /// <summary>
        /// Both timeouts start at 500, and every other field starts at its default, so two newly
        /// made instances compare equal.
        /// </summary>
        public int ReadTimeout { get; set; } = 500;

        public int WriteTimeout { get; set; } = 500;
    }
}
