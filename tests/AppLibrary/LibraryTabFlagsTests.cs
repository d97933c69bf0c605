using Fennedor.Reactiv.Enums;
using Xunit;

namespace Fennedor.Tests.AppLibrary
{
    /// <summary>
    /// The library bar shows a tab when LibraryViewModel.LibraryTabs.HasFlag(tab.LibraryTab); the
    /// tab view models carry Media, Device or Conference, and the shell sets LibraryTabs.
    /// </summary>
    public class LibraryTabFlagsTests
    {
        private static bool[] Shown(LibraryTabEnum tabs) => new[]
        {
            tabs.HasFlag(LibraryTabEnum.Media),
            tabs.HasFlag(LibraryTabEnum.Device),
            tabs.HasFlag(LibraryTabEnum.Conference),
        };

        [Fact]
        public void ShellTabSelectionsShowTheirTabsOnly()
        {
            Assert.Equal(new[] { true, true, true }, Shown(LibraryTabEnum.All));
            Assert.Equal(new[] { true, true, true }, Shown(LibraryTabEnum.MediaTab | LibraryTabEnum.DeviceTab | LibraryTabEnum.ConferenceTab | LibraryTabEnum.SharedMediaTab));
            Assert.Equal(new[] { false, false, true }, Shown(LibraryTabEnum.ConferenceTab));
            Assert.Equal(new[] { false, false, false }, Shown(LibraryTabEnum.None));
        }
    }
}
