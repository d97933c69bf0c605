using System;
using Fennedor.Reactiv.Services.Licensing;
using Xunit;

namespace Fennedor.Tests.AppStart
{
    /// <summary>
    /// The licence gate the app's start (CheckLicense) and the freemium gates rest on.
    /// </summary>
    public class LicensingTests
    {
        [Fact]
        public void ExpiryUpdate_WithRefusedActivation_FiresRefreshAndKeepsSuiteLocked()
        {
            var licensing = new LicensingService();
            bool refreshed = false;
            licensing.LicenseRefreshed.Subscribe(_ => refreshed = true);

            licensing.TurboActivateSuite.CheckAndSavePKey("ABCD-EFGH-IJKL-MNOP-QRST-UVWX-YZ12");
            licensing.UpdateExpiryViaActivation();

            Assert.True(refreshed);
            Assert.False(licensing.CanRunSuite);
        }
    }
}
