using System.IO;
using System.Xml.Linq;
using Xunit;

namespace Fennedor.Tests.ElevatedPrivilegesHelper
{
    public class MiracastPolicyTests
    {
        internal static string ReadPolicyValue(string registryPath, string policy)
        {
            // Mono keeps each key as a folder with a values.xml, names in lower case.
            var file = Path.Combine(registryPath, "LocalMachine", "software", "microsoft", "policymanager",
                "default", "wirelessdisplay", policy.ToLowerInvariant(), "values.xml");
            foreach (var value in XDocument.Load(file).Root.Elements("value"))
                if ((string)value.Attribute("name") == "Value") return value.Value;
            return null;
        }

        [Fact]
        public void MiracastP2pTrueWritesZeroToBothPolicies()
        {
            var registry = ProgramRunner.NewScratchFolder();
            var result = ProgramRunner.Run("ElevatedPrivilegesHelper.exe", registry, "miracast-p2p", "true");

            Assert.Equal(0, result.ExitCode);
            Assert.Contains("RESULT=SUCCESS", result.Output + result.Error);
            Assert.Equal("0", ReadPolicyValue(registry, "AllowProjectionToPcOverInfrastructure"));
            Assert.Equal("0", ReadPolicyValue(registry, "AllowMdnsAdvertisement"));
        }

        [Fact]
        public void AnythingButTrueOrFalseIsAnArgumentError()
        {
            var result = ProgramRunner.Run("ElevatedPrivilegesHelper.exe", ProgramRunner.NewScratchFolder(), "miracast-p2p", "maybe");

            Assert.Equal(1, result.ExitCode);
            Assert.Contains("RESULT=ERROR_ARGUMENT", result.Output + result.Error);
        }
    }
}
