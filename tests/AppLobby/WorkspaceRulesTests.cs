/*
 * Checks pure helper rules with fixed inputs: which characters a workspace name may not contain,
 * and how layout file names are built from a layout name and an id and then taken apart again.
 */
using System;
using System.IO;
using Fennedor.Reactiv.Helpers;
using Xunit;

namespace Fennedor.Tests.AppLobby
{
    /// <summary>
    /// Rules the lobby's add/edit workspace wizard (workspace names) and the Stage's layouts
    /// (layout file names, found again by LoadByLayoutName) rest on.
    /// </summary>
    public class WorkspaceRulesTests
    {
        [Fact]
        public void WorkspaceNameReportsEachDisallowedCharOnceAndKeepsAllowedPunctuation()
        {
            Assert.Empty(WorkspaceNameValidation.GetDisallowedChars("Q3 review - draft (v2), Bob's!"));
            // Each disallowed character is reported once, in order of first appearance, so the
            // doubled '/' still yields a single '/'.
            Assert.Equal(new[] { '/', '?', '#' }, WorkspaceNameValidation.GetDisallowedChars("a/b//c?#"));
        }

        [Fact]
        public void LayoutFileNameIsFoundAgainByItsLayoutNameAndGivesBackItsId()
        {
            var id = Guid.NewGuid().ToString();
            var name = StageLayoutFileNameHelper.BuildLayoutFileName("My_Layout  v2", id);

            // The underscore and the run of two spaces each become a single hyphen; an underscore
            // then separates the id, and .st ends the name.
            Assert.Equal("My-Layout-v2_" + id + ".st", name);
            var prefix = StageLayoutFileNameHelper.ExtractPrefix(Path.GetFileNameWithoutExtension(name));
            // The comparison is made on sanitized prefixes and accepts a lowercase spelling with
            // an underscore, while a name lacking v2 does not match.
            Assert.True(StageLayoutFileNameHelper.PrefixMatches(prefix, StageLayoutFileNameHelper.SanitizePrefix("my_layout v2")));
            Assert.False(StageLayoutFileNameHelper.PrefixMatches(prefix, StageLayoutFileNameHelper.SanitizePrefix("My Layout")));
            Assert.Equal(id, StageLayoutFileNameHelper.ExtractFileId(Path.Combine("x", name)));
            // A part after the underscore that is not a GUID gives null rather than a wrong id.
            Assert.Null(StageLayoutFileNameHelper.ExtractFileId("My-Layout_notaguid.st"));
        }

        [Fact]
        public void BlankOrLegacyLayoutNamesShareTheLegacyPrefix()
        {
            // Names that are blank or only underscores fall back to the legacy prefix, which
            // ExtractPrefix also returns for legacy file names.
            Assert.Equal("stageRecentLayouts", StageLayoutFileNameHelper.SanitizePrefix("  "));
            Assert.Equal("stageRecentLayouts", StageLayoutFileNameHelper.SanitizePrefix("__"));
            Assert.Equal("stageRecentLayouts", StageLayoutFileNameHelper.ExtractPrefix("stageRecentLayouts_" + Guid.NewGuid()));
        }
    }
}
