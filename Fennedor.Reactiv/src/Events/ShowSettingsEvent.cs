/*
 * Three settings messages: show carries a ShowSettingsState, close carries an optional flag that
 * defaults to false, and open has a State that nothing assigns, so it stays false.
 */
namespace Fennedor.Reactiv.Events
{
    public class ShowSettingsEvent
    {
        public ShowSettingsEvent(ShowSettingsState state)
        {
            State = state;
        }

        public ShowSettingsState State { get; private set; }
    }

    public class CloseSettingsEvent
    {
        public CloseSettingsEvent(bool state = false)
        {
            State = state;
        }

        public bool State { get; private set; }
    }

    public class OpenSettingsEvent
    {
        public OpenSettingsEvent()
        {
        }

        public bool State { get; private set; }
    }
}
