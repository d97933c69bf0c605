using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Fennedor.Reactiv.Services.Projectors
{
    /// <summary>
    /// One projector spoken to over PJLink (TCP port 4352). Each command opens a connection, reads
    /// the greeting ("PJLINK 0" open, "PJLINK 1 &lt;random&gt;" with a password), sends
    /// "%1&lt;CMD&gt; &lt;param&gt;\r" and reads the one-line answer "%1&lt;CMD&gt;=&lt;value&gt;".
    /// </summary>
    public class Projector
    {
        public const int DefaultPort = 4352;

        private static readonly string[] InputTypeNames = { "", "RGB", "VIDEO", "DIGITAL", "STORAGE", "NETWORK", "INTERNAL" };

        private readonly Action<Projector> inputsReady;
        private readonly string password;

        public Projector(string ipAddress, Action<Projector> inputsReady, string name, int port = DefaultPort, string password = null)
        {
            IpAddress = ipAddress;
            this.inputsReady = inputsReady;
            Name = name;
            Port = port;
            this.password = password;
        }

        public string IpAddress { get; }

        public int Port { get; }

        public string Name { get; set; }

        /// <summary>
        /// Names of the inputs, e.g. "DIGITAL 1" for input code 31.
        /// </summary>
        public List<string> InputNames { get; } = new List<string>();

        /// <summary>
        /// The PJLink input codes ("31"), in the same order as InputNames.
        /// </summary>
        public List<string> InputCommands { get; } = new List<string>();

        public int SelectedInputIndex { get; set; } = -1;

        public int InitialSelectedInputIndex { get; private set; } = -1;

        private const int TimeoutMilliseconds = 5000;

        /// <summary>
        /// The name for an input code: its type word and number ("31" gives "DIGITAL 1").
        /// </summary>
        public static string InputName(string code)
        {
            if (code != null && code.Length == 2 && char.IsDigit(code[0]))
            {
                var type = code[0] - '0';
                if (type > 0 && type < InputTypeNames.Length)
                    return InputTypeNames[type] + " " + code[1];
            }
            return code;
        }

        /// <summary>
        /// Reads the input list (INST) and reports it through the inputs-ready callback.
        /// </summary>
        public async Task<bool> FetchProjectorInputs()
        {
            var reply = await SendCommandAsync("INST", "?").ConfigureAwait(false);
            if (!IsValue(reply))
                return false;

            InputNames.Clear();
            InputCommands.Clear();
            foreach (var code in reply.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                InputCommands.Add(code);
                InputNames.Add(InputName(code));
            }
            inputsReady?.Invoke(this);
            return true;
        }

        /// <summary>
        /// Reads the current input (INPT ?) and selects it in the list.
        /// </summary>
        public async Task<bool> FetchProjectorSelectedInput()
        {
            var reply = await SendCommandAsync("INPT", "?").ConfigureAwait(false);
            if (!IsValue(reply))
                return false;
            InitialSelectedInputIndex = InputCommands.IndexOf(reply);
            SelectedInputIndex = InitialSelectedInputIndex;
            return true;
        }

        /// <summary>
        /// Switches to the input at the index of the list.
        /// </summary>
        public async Task<bool> SwitchInput(int index)
        {
            if (index < 0 || index >= InputCommands.Count)
                return false;
            var ok = IsOk(await SendCommandAsync("INPT", InputCommands[index]).ConfigureAwait(false));
            if (ok)
                SelectedInputIndex = index;
            return ok;
        }

        public async Task<bool> SetPower(bool on)
        {
            return IsOk(await SendCommandAsync("POWR", on ? "1" : "0").ConfigureAwait(false));
        }

        /// <summary>
        /// Power state: 0 off, 1 on, 2 cooling, 3 warming up; -1 when unknown.
        /// </summary>
        public async Task<int> GetPowerState()
        {
            var reply = await SendCommandAsync("POWR", "?").ConfigureAwait(false);
            return IsValue(reply) && int.TryParse(reply, out var state) ? state : -1;
        }

        /// <summary>
        /// The projector's own name (NAME ?); null when it gave none.
        /// </summary>
        public async Task<string> FetchName()
        {
            var reply = await SendCommandAsync("NAME", "?").ConfigureAwait(false);
            return IsValue(reply) ? reply : null;
        }

        private static bool IsOk(string reply) => reply == "OK";

        private static bool IsValue(string reply) => reply != null && !reply.StartsWith("ERR", StringComparison.Ordinal);

        /// <summary>
        /// Sends one class 1 command and returns the value after "=" (e.g. "OK", "ERR2", "31"), or
        /// null when the projector could not be reached, refused the password or answered
        /// something else.
        /// </summary>
        public async Task<string> SendCommandAsync(string command, string parameter)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    var connect = client.ConnectAsync(IpAddress, Port);
                    if (await Task.WhenAny(connect, Task.Delay(TimeoutMilliseconds)).ConfigureAwait(false) != connect)
                        return null;
                    await connect.ConfigureAwait(false);

                    var stream = client.GetStream();
                    stream.ReadTimeout = TimeoutMilliseconds;
                    var greeting = await ReadLineAsync(stream).ConfigureAwait(false);
                    if (greeting == null || !greeting.StartsWith("PJLINK ", StringComparison.Ordinal))
                        return null;

                    var prefix = string.Empty;
                    if (greeting.StartsWith("PJLINK 1 ", StringComparison.Ordinal))
                    {
                        if (string.IsNullOrEmpty(password))
                            return null;
                        prefix = Digest(greeting.Substring("PJLINK 1 ".Length).Trim(), password);
                    }
                    else if (!greeting.StartsWith("PJLINK 0", StringComparison.Ordinal))
                    {
                        return null;
                    }

                    var request = Encoding.ASCII.GetBytes(prefix + "%1" + command + " " + parameter + "\r");
                    await stream.WriteAsync(request, 0, request.Length).ConfigureAwait(false);

                    var reply = await ReadLineAsync(stream).ConfigureAwait(false);
                    var expected = "%1" + command + "=";
                    if (reply == null || !reply.StartsWith(expected, StringComparison.OrdinalIgnoreCase))
                        return null;
                    return reply.Substring(expected.Length);
                }
            }
            catch (SocketException)
            {
                return null;
            }
            catch (System.IO.IOException)
            {
                return null;
            }
        }

        /// <summary>
        /// The authentication prefix: the lower-case hex MD5 of the random number followed by the
        /// password.
        /// </summary>
        public static string Digest(string random, string password)
        {
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.ASCII.GetBytes(random + password));
                var sb = new StringBuilder(32);
                foreach (var b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        private async Task<string> ReadLineAsync(NetworkStream stream)
        {
            var sb = new StringBuilder();
            var buffer = new byte[1];
            while (sb.Length < 256)
            {
                var read = stream.ReadAsync(buffer, 0, 1);
                if (await Task.WhenAny(read, Task.Delay(TimeoutMilliseconds)).ConfigureAwait(false) != read)
                    return null;
                if (await read.ConfigureAwait(false) == 0)
                    return sb.Length > 0 ? sb.ToString() : null;
                if (buffer[0] == '\r')
                    return sb.ToString();
                if (buffer[0] != '\n')
                    sb.Append((char)buffer[0]);
            }
            return sb.ToString();
        }
    }
}
