/*
 * Runs the elevated helper executable against a scratch registry. It checks the exit code, the
 * RESULT= marker printed on either stream, and the wireless display policy values written.
 * ReadPolicyValue is shared with the config service tests, which read the same policies after
 * going through the service.
 */
using Xunit;

namespace Fennedor.Tests.ElevatedPrivilegesHelper
{
    public class MiracastPolicyTests
    {
        /// <summary>
        /// Each policy is its own subkey under the policy manager key, holding its setting in a
        /// "Value" entry.
        /// </summary>
        internal static string ReadPolicyValue(string registryPath, string policy) =>
            ProgramRunner.ReadValue(registryPath, @"software\microsoft\policymanager\default\wirelessdisplay\" + policy, "Value");

        [Fact]
        public void MiracastP2pTrueWritesZeroToBothPolicies()
        {
            var registry = ProgramRunner.NewScratchFolder();
            var result = ProgramRunner.Run("ElevatedPrivilegesHelper.exe", registry, new[] { "miracast-p2p", "true" });

            Assert.Equal(0, result.ExitCode);
            Assert.Contains("RESULT=SUCCESS", result.Output + result.Error);
            Assert.Equal("0", ReadPolicyValue(registry, "AllowProjectionToPcOverInfrastructure"));
            Assert.Equal("0", ReadPolicyValue(registry, "AllowMdnsAdvertisement"));
        }

        [Fact]
        public void AnythingButTrueOrFalseIsAnArgumentError()
        {
            var result = ProgramRunner.Run("ElevatedPrivilegesHelper.exe", ProgramRunner.NewScratchFolder(), new[] { "miracast-p2p", "maybe" });

            // Only "true" and "false" are accepted; any other word gives exit code 1 and the
            // argument error marker.
            Assert.Equal(1, result.ExitCode);
            Assert.Contains("RESULT=ERROR_ARGUMENT", result.Output + result.Error);
        }
    }
}
