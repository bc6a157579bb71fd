/*
 * Checks that the pending-reboot flag set by RebootRequired is read back both in the current
 * domain and from a fresh application domain, then deletes the marker key.
 */
using System;
using Microsoft.Win32;
using torneTec.SetupGen.Helpers;
using Xunit;

namespace torneTec.SetupGen.Tests.Helpers
{
    [Collection("Stand-in state")]
    public class RebootRequiredTests
    {
        [Fact]
        public void SetIsPrevRebootRequired_IsSeenNowAndByALaterReader()
        {
            try
            {
                Assert.Equal(0, RebootRequired.SetIsPrevRebootRequired());
                Assert.True(RebootRequired.CheckIsPreviousRebootRequired());
                // A new application domain starts Mono's registry afresh, as a later process does.
                AppDomain later = AppDomain.CreateDomain("later", null, AppDomain.CurrentDomain.SetupInformation);
                // CheckInThisDomain runs inside the new domain and leaves its answer as domain
                // data, because the delegate DoCallBack takes cannot return a value.
                later.DoCallBack(CheckInThisDomain);
                Assert.True((bool)later.GetData("rebootRequired"));
                AppDomain.Unload(later);
            }
            finally
            {
                // The marker key is removed even when an assertion fails, so other tests start
                // without a pending reboot.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\torneTec\_PendingReboot", false);
            }
        }

        private static void CheckInThisDomain()
        {
            AppDomain.CurrentDomain.SetData("rebootRequired", RebootRequired.CheckIsPreviousRebootRequired());
        }
    }
}
