/*
 * Declares managed views of two COM interfaces so .NET code can call native components through
 * interop. IADsUser extends the ActiveDs IADs interface with one property for a user's password
 * expiration date. ILicensing lists the calls of a licensing component, passing all strings as
 * BSTRs and returning short results, with a few write-only contact properties and read-only status
 * properties.
 */
using ActiveDs;
using System;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Web;
using System.Web.Mvc;
using System.Web.SessionState;
using System.Windows.Forms;

namespace ActiveDs
{
    /// <summary>
    /// The GUID must equal the interface ID of the native ADSI user interface, or casts of
    /// directory objects to this type fail. Its members are called through IDispatch by their
    /// dispatch IDs, as the inherited and preceding members are not declared here.
    /// </summary>
    [Guid("3E37E320-17E2-11CF-ABC4-02608C9E7553")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComImport()]
    public interface IADsUser : IADs
    {
        /// <summary>
        /// Setting the date goes through the same dispatch ID as reading it.
        /// </summary>
        [DispId(49)]
        DateTime PasswordExpirationDate { get; [param: In] set; }
    }
}

namespace ElvoTra
{
    /// <summary>
    /// With no InterfaceType attribute the interface is treated as dual, so besides the DispIds the
    /// order of these members fixes their vtable slots; reordering or inserting members would call
    /// the wrong native method.
    /// </summary>
    [Guid("EC024DAC-07AE-4FD3-B846-971CACCCC766")]
    [ComImport()]
    public interface ILicensing
    {
        [DispId(1)]
        short SetLicenseKey([In][MarshalAs(UnmanagedType.BStr)] string szServerGUID, [In][MarshalAs(UnmanagedType.BStr)] string szServerDetails, [In][MarshalAs(UnmanagedType.BStr)] string szKey, [In][MarshalAs(UnmanagedType.BStr)] string szProviders);

        [DispId(2)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetLicenseKey([In][MarshalAs(UnmanagedType.BStr)] string szServerGUID);

        [DispId(3)]
        short ActivateLicenseKey([In][MarshalAs(UnmanagedType.BStr)] string szServerGUID, [In][MarshalAs(UnmanagedType.BStr)] string szServerDetails, [In][MarshalAs(UnmanagedType.BStr)] string szProviders);

        [DispId(4)]
        short DeactivateLicenseKey([In][MarshalAs(UnmanagedType.BStr)] string szServerGUID);

        [DispId(5)]
        short RefreshLicenseKey([In][MarshalAs(UnmanagedType.BStr)] string szServerGUID);

        [DispId(6)]
        short CheckLicenseKey([In][MarshalAs(UnmanagedType.BStr)] string szServerGUID);

        /// <summary>
        /// These three properties have only setters, so managed code can hand values to the
        /// component but never read them back.
        /// </summary>
        [DispId(10)]
        string Email { [param: In][param: MarshalAs(UnmanagedType.BStr)] set; }

        [DispId(11)]
        string Phone { [param: In][param: MarshalAs(UnmanagedType.BStr)] set; }

        [DispId(12)]
        string Company { [param: In][param: MarshalAs(UnmanagedType.BStr)] set; }

        [DispId(33)]
        short IsRentalLicense { get; }

        [DispId(39)]
        short IsVirtualLicense { get; }

        [DispId(40)]
        short IsDemoLicense { get; }

        [DispId(41)]
        short IsDemoExpired { get; }

        [DispId(42)]
        short DemoExpiredRemainingDays { get; }

        [DispId(43)]
        short IsLocallyActivated { get; }

        /// <summary>
        /// Both getters return BSTRs that interop turns into managed strings.
        /// </summary>
        [DispId(47)]
        string ErrorReason { [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(48)]
        string ErrorCode { [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(60)]
        int ADObjects { get; }
    }
}
