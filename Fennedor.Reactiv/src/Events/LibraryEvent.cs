/*
 * Message pairing a MediaItemViewModel with a LibraryEventType that says what happened to it; only
 * the constructor sets either value.
 */
using System;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Events
{
        public class LibraryEvent
        {
                public LibraryEvent(MediaItemViewModel mi, LibraryEventType type)
                {
                        Item = mi;
                        Type = type;
                }

                public MediaItemViewModel Item { get; private set; }

                public LibraryEventType Type { get; private set; }
        }
}
