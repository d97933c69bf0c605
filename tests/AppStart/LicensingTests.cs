using System;
using Fennedor.Reactiv.Services.Licensing;
using Xunit;

namespace Fennedor.Tests.AppStart
{
    /// <summary>
    /// The licence gate the app's start (CheckLicense) and the freemium gates rest on, over the
    /// licensing library stand-in (no activation server: nothing is ever activated).
    /// </summary>
    public class LicensingTests
    {
        [Fact]
        public void LicenceCheck_WithoutActivation_KeepsSuiteLocked()
        {
            var licensing = new LicensingService();

            Assert.False(licensing.IsActivatedCheck());
            Assert.False(licensing.IsLicenseValidSuite);
            Assert.False(licensing.CanRunSuite);
        }

        [Fact]
        public void ExpiryUpdate_WithWellFormedKeyButRefusedActivation_KeepsSuiteLocked()
        {
            var licensing = new LicensingService();
            bool refreshed = false;
            licensing.LicenseRefreshed.Subscribe(_ => refreshed = true);

            Assert.True(licensing.TurboActivateSuite.CheckAndSavePKey("ABCD-EFGH-IJKL-MNOP-QRST-UVWX-YZ12"));
            licensing.UpdateExpiryViaActivation();

            Assert.True(refreshed);
            Assert.False(licensing.CanRunSuite);
            Assert.Equal(System.DateTime.MinValue, licensing.GetExpiryDate());
        }
    }
}
