/*
 * Message naming a combo device by type and id, with a RefCountType telling subscribers which way
 * its reference count changes.
 */
namespace Fennedor.Reactiv.Events
{
        public class ComboDeviceRefCountChange
        {
                public ComboDeviceRefCountChange(ComboDeviceType type, string id, RefCountType direction)
                {
                        ComboDeviceType = type;
                        ComboDeviceId = id;
                        RefCountType = direction;
                }

                // The combo type 
                public ComboDeviceType ComboDeviceType { get; private set; }

                public string ComboDeviceId { get; private set; }

                /// <summary>
                /// Stored from the constructor's direction parameter and read-only outside this
                /// class.
                /// </summary>
                public RefCountType RefCountType { get; private set; }
        }
}
