/*
 * Message requesting a save; Exiting flags whether the save happens during exit.
 */
namespace Fennedor.Reactiv.Events
{
    public class SaveEvent
    {
        public SaveEvent(bool exiting)
        {
            Exiting = exiting;
        }

        public bool Exiting { get; private set; }
    }
}
