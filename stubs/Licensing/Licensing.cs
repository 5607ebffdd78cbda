// Stand-in for the licensing COM component behind ElvoTra.ILicensing, which can't be had here. It
// always refuses, as a licence server that can't be reached would: every call fails, there is no
// key, no seats and no demo, and the error says why. It makes and stores no key. The code's COM
// creation calls reach it through LicensingClass.FromClsid, and release it through
// LicensingClass.Release. It is compiled into the portal as source.
using System;
using System.Runtime.InteropServices;

namespace ElvoTra
{
    public class Licensing : ILicensing
    {
        private const short Failed = 0;

        public short SetLicenseKey(string szServerGUID, string szServerDetails, string szKey, string szProviders) => Failed;
        public string GetLicenseKey(string szServerGUID) => string.Empty;
        public short ActivateLicenseKey(string szServerGUID, string szServerDetails, string szProviders) => Failed;
        public short DeactivateLicenseKey(string szServerGUID) => Failed;
        public short RefreshLicenseKey(string szServerGUID) => Failed;
        public short CheckLicenseKey(string szServerGUID) => Failed;
        public string Email { set { } }
        public string Phone { set { } }
        public string Company { set { } }
        public short IsRentalLicense => 0;
        public short IsVirtualLicense => 0;
        public short IsDemoLicense => 0;
        public short IsDemoExpired => 1;
        public short DemoExpiredRemainingDays => 0;
        public short IsLocallyActivated => 0;
        public string ErrorReason => "The licence server cannot be reached.";
        public string ErrorCode => "LICENSE_SERVER_UNREACHABLE";
        public int ADObjects => 0;
    }

    /// <summary>
    /// The one way the code creates and releases the licensing component.
    /// </summary>
    public static class LicensingClass
    {
        /// <summary>The type behind a class id of the licensing component; no other class exists here.</summary>
        public static Type FromClsid(Guid clsid) => typeof(Licensing);

        /// <summary>Releases a COM object; the stand-in is a managed object with nothing to release.</summary>
        public static int Release(object component) => Marshal.IsComObject(component) ? Marshal.ReleaseComObject(component) : 0;
    }
}
