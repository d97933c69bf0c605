using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Models;
using Xunit;

namespace Fennedor.Tests.Lobby
{
    // The UI-free rules the workspace lobby rests on (009 sources built as Fennedor.Reactiv.Workspace).
    public class WorkspaceFilesTests
    {
        [Fact]
        public void WorkspaceName_ReportsEachDisallowedCharOnce_InOrder()
        {
            Assert.Empty(WorkspaceNameValidation.GetDisallowedChars("Sales 2024 - Q1 (draft), v.2!"));
            Assert.Equal(new[] { '/', ':', '*', '?' }, WorkspaceNameValidation.GetDisallowedChars("a/b:c*d?e//f::"));
        }

        [Fact]
        public void LayoutFileName_RoundTripsPrefixAndId()
        {
            const string id = "0f8fad5b-d9cb-469f-a165-70867728950e";
            var file = StageLayoutFileNameHelper.BuildLayoutFileName(" Team  layout_1 ", id);
            Assert.Equal("Team-layout-1_" + id + ".st", file);

            var prefix = StageLayoutFileNameHelper.ExtractPrefix(Path.GetFileNameWithoutExtension(file));
            Assert.True(StageLayoutFileNameHelper.PrefixMatches(prefix, StageLayoutFileNameHelper.SanitizePrefix("team layout 1")));
            Assert.Equal(id, StageLayoutFileNameHelper.ExtractFileId(file));
            Assert.Null(StageLayoutFileNameHelper.ExtractFileId("Team-layout-1_notaguid.st"));
            Assert.Equal("stageRecentLayouts", StageLayoutFileNameHelper.ExtractPrefix("stageRecentLayouts_5"));
        }

        [Fact]
        public void NewWorkspaceSheet_HasTheShapeTheStageFileReaderWalks()
        {
            var sheet = new PresentationSheetModel
            {
                Background = new PresentationBackgroundModel { Background = new PresentationImageModel { Source = @"C:\ws\background.jpg" } },
                Items = { new PresentationLibraryModel { Folders = { new PresentationFolderModel { Path = @"C:\ws" } } } }
            };

            var doc = new XmlDocument();
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(PresentationSheetModel)).Serialize(writer, sheet);
                doc.LoadXml(writer.ToString());
            }

            // Presentation.LoadFromFile: the sheet's last child holds the library, whose second-last child lists the folders.
            var sheetNode = doc.DocumentElement;
            var library = sheetNode.LastChild.FirstChild;
            var folders = library.LastChild.PreviousSibling;
            Assert.Equal("Folders", folders.Name);
            Assert.Equal(@"C:\ws", folders.FirstChild.Attributes["Path"].Value);
            Assert.Equal("Background", sheetNode.FirstChild.Name);
            Assert.Equal(@"C:\ws\background.jpg", sheetNode.FirstChild.FirstChild.Attributes["Source"].Value);
        }
    }
}
