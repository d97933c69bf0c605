/*
 * Message pairing a LibraryCommands value with an optional untyped parameter. ScreenMirrorInfo is
 * a nested, mutable payload that can be sent as that parameter.
 */
namespace Fennedor.Reactiv.Events
{
    public class LibraryButtonEvent
    {
        /// <summary>
        /// The single-argument form sets Parameter to null explicitly, which matches its default.
        /// </summary>
        public LibraryButtonEvent(LibraryCommands libraryCommand)
        {
            Command = libraryCommand;
            Parameter = null;
        }

        public LibraryButtonEvent(LibraryCommands command, object parameter)
        {
            Command = command;
            Parameter = parameter;
        }

        public LibraryCommands Command { get; private set; }

        public object Parameter { get; private set; }

        public class ScreenMirrorInfo
        {
            public ScreenMirrorInfo(bool turnOn, string screenContract)
            {
                Turnon = turnOn;
                CastScreenContract = screenContract;
            }
            public bool Turnon { get; set; }
            public string CastScreenContract { get; set; }
        }
    }
}
