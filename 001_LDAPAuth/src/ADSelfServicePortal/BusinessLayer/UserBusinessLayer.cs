/*
 * Forwards user, access, failed-attempt, SMTP, email-log, password-expiry and dis-enroll calls to
 * one UserManager that the constructor creates, and returns its results unchanged. The class adds
 * no checks of its own, so behaviour on empty, null or failing input is whatever UserManager does.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ADSelfServicePortal.DAL;
using ADSelfServicePortal.Models;
using LDAPAuth.Models;

namespace ADSelfServicePortal.BusinessLayer
{
	public class UserBusinessLayer
	{
		/// <summary>
		/// Assigned only in the constructor, so each UserBusinessLayer owns its own UserManager.
		/// </summary>
		private UserManager _userManager;

		/// <summary>
		/// The defaults dcId 0, sort false and reportUser null are passed on as they are, so
		/// omitted arguments reach UserManager with these values.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public List<User> GetAllUsers(int dcId = 0, bool sort = false, string reportUser = null)
		{
			return _userManager.GetAllUsers(dcId, sort, reportUser);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public List<UserAccess> GetUsersAccesses(int dcId = 0)
		{
			return _userManager.GetUsersAccesses(dcId);
		}

		/// <summary>
		/// This overload is chosen when an AccessType is given, and its int is a userId rather than
		/// the dcId of the overload above.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public List<UserAccess> GetUsersAccesses(int userId, AccessType accessType)
		{
			return _userManager.GetUsersAccesses(userId, accessType);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public List<FailedLoginAttempts> GetUserFailedAttempts(int userId)
		{
			return _userManager.GetAllFailedAttempts(userId);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public MFASMTP AddSMTPConfig(MFASMTP mFASMTP)
		{
			return _userManager.AddSMTPConfig(mFASMTP);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public MFASMTP EditSMTPConfig(MFASMTP mFASMTP)
		{
			return _userManager.EditSMTPConfig(mFASMTP);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public MFASMTP GetSMTPSettings()
		{
			return _userManager.GetSMTPSettings();
		}

		/// <summary>
		/// A call with three arguments passes a null error.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool AddEmailLogs(string fromAddress, string toAddress, string subject, string error = null)
		{
			return _userManager.AddEmailLogs(fromAddress, toAddress, subject, error);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public StatusModel SavePasswordExpiryConfig(int configId, PasswordExpiryConfig config)
		{
			return _userManager.SavePasswordExpiryConfig(configId, config);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public StatusModel DisEnrollUser(User user)
		{
			return _userManager.DisEnrollUser(user);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public UserBusinessLayer()
		{
			_userManager = new UserManager();
		}
	}
}
