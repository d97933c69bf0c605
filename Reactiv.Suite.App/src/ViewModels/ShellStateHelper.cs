/*
 * Classifies ShellState values by numeric range: below 100 is a parent state, 100 up to below 1000
 * is a normal state, and 1000 and up is a transition state. The launcher, lobby and workspace
 * tests each accept one normal range and one transition range with half-open bounds; for example,
 * 102 and 1007 fall in none of them.
 */
namespace Fennedor.Reactiv.ViewModels
{
    public static class ShellStateHelper
    {
        public static bool IsParentState(this ShellState state)
        {
            return (int)state < 100;
        }

        public static bool IsNormalState(this ShellState state)
        {
            return state >= (ShellState)100u && state < (ShellState)1000u;
        }

        public static bool IsTransitionState(this ShellState state)
        {
            return state >= (ShellState)1000u;
        }

        public static bool IsLauncherState(this ShellState state)
        {
            return state >= (ShellState)100u && state < (ShellState)102u || state >= (ShellState)1000u && state < (ShellState)1007u;
        }

        public static bool IsLobbyState(this ShellState state)
        {
            return state >= (ShellState)103u && state < (ShellState)105u || state >= (ShellState)1008u && state < (ShellState)1010u;
        }

        public static bool IsWorkspaceState(this ShellState state)
        {
            return state >= (ShellState)105u && state < (ShellState)108u || state >= (ShellState)1013u && state < (ShellState)1028u;
        }
    }
}
