/*
 * Reads a user's Active Directory attributes for display and single attribute values on demand.
 * Both methods resolve a domain id (the user's domain, or the computer's default when that is 0),
 * load its domain controller record, and set secure flags from its SSL mode. They then bind an
 * LDAP DirectoryEntry with the stored service account credentials. Errors are logged through
 * _eLogsBL instead of being thrown.
 */
using ADSelfServicePortal.Helper;
using ADSelfServicePortal.Models;
using LDAPAuth.Helper;
using LDAPAuth.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;


namespace LDAPAuth.Controllers
{
    public partial class HomeController : ClientControllerBase
    {
        /// <summary>
        /// Builds four JObjects, one each for the basic, intermediate, advanced and mapping levels,
        /// and adds them to result.AdUserProfile in that order. On an exception, result carries
        /// only what was added before the failure, and its Err holds the message.
        /// </summary>
        [MethodImpl( MethodImplOptions.NoInlining )]
        private AdUserProfileList GetAccountDetailsForDisplay( System.DirectoryServices.DirectoryEntry de = null )
        {
            AdUserProfileList result = new AdUserProfileList();
            try
            {

                User user = new User();
                int domainId;
                DomainControllerModel dcm;
                String path;


                // A 0 from GetUserDomain means no user domain, so the computer's default domain is
                // used instead.
                domainId = GetUserDomain() != 0 ? GetUserDomain() : GetDefaultDomainOfComputer();
                dcm = _dcBL.GetDomain(domainId);
                // The secure flags are set before the path and the entry are created, so the bind
                // uses this domain's SSL mode.
                SetSecureFlags(dcm.SslMode);
                // GetLDAPPort's text is appended straight after the IP with no separator added
                // here.
                path = ( ( "LDAP://" + dcm.DomainControllerIP ) + GetLDAPPort() );
                // A caller-supplied entry is used as given, and it is also closed and disposed
                // further down.
                if ( de == null )
                {
                    de = new System.DirectoryServices.DirectoryEntry( path, dcm.UserName, dcm.Password, OAuthType );
                }
                dynamic data = new JObject();
                // All attributes are loaded once and then filtered by level in each loop below, so
                // the database is queried only once.
                List<UserProfile> userProfiles = _dcBL.GetAllADUserAttributes( domainId, ADSection.All, true );

                // Only manageable attributes are read. A missing or empty attribute becomes "",
                // and a multi-valued attribute keeps only its first value.
                foreach ( UserProfile attribute in userProfiles.Where(  t => t.IsManageable == true && t.Level == CommonValue.KEY_BasicLevel ) )
                    data[attribute.Name] = string.IsNullOrEmpty( de.Properties[attribute.Name]?.Value?.ToString() ) ? "" : de.Properties[attribute.Name][0].ToString();
                result.AdUserProfile.Add( data );


                data = new JObject();

                foreach ( UserProfile attribute in userProfiles.Where( t => t.IsManageable == true && t.Level == CommonValue.KEY_IntermediateLevel ) )
                {
                    data[attribute.Name] = string.IsNullOrEmpty( de.Properties[attribute.Name]?.Value?.ToString() ) ? "" : de.Properties[attribute.Name][0].ToString();

                    // The GUID is picked up while the intermediate level is read, because that is
                    // where this attribute is listed.
                    if ( attribute.Name == CommonValue.KEY_GUID )
                        user.Guid = string.IsNullOrEmpty( de.Properties[attribute.Name]?.Value?.ToString() ) ? "" : de.Properties[attribute.Name][0].ToString();
                }
                result.AdUserProfile.Add( data );

                data = new JObject();

                foreach ( UserProfile attribute in userProfiles.Where( t => t.IsManageable == true && t.Level == CommonValue.KEY_AdvancedLevel ) )
                    data[attribute.Name] = string.IsNullOrEmpty( de.Properties[attribute.Name]?.Value?.ToString() ) ? "" : de.Properties[attribute.Name][0].ToString();
                result.AdUserProfile.Add( data );

                data = new JObject();

                foreach ( UserProfile attribute in userProfiles.Where( t => t.IsManageable == true && t.Level == CommonValue.KEY_MappingLevel ) )
                    data[attribute.Name] = string.IsNullOrEmpty( de.Properties[attribute.Name]?.Value?.ToString() ) ? "" : de.Properties[attribute.Name][0].ToString();
                result.AdUserProfile.Add( data );

                // This flag is set only when all four groups were built without an exception.
                result.CoreAttributes = true;

                if ( de != null )
                    de.Close();
                if ( de != null )
                    de.Dispose();
            }
            catch ( Exception ex )
            {
                var methodBase = MethodBase.GetCurrentMethod();
                _eLogsBL.AddError( ExceptionType.Controller, string.Format( "GetAccountDetailsForDisplay:{0}.{1},{2}", methodBase.DeclaringType.Name, methodBase.Name, ex.Message ) );
                result.Err = ex.Message;
            }
            return result;
        }
        [MethodImpl( MethodImplOptions.NoInlining )]
        private string GetFieldValue( string attributeName )
        {
            string result;
            DomainControllerModel dcm = default;
            System.DirectoryServices.DirectoryEntry entry;
            String path = default;
            string value;
            Int32 domainId;
            try
            {
                entry = null;
                value = "";

                // The domain is resolved the same way as in GetAccountDetailsForDisplay, so both
                // methods read from the same controller.
                domainId = GetUserDomain() != 0 ? GetUserDomain() : GetDefaultDomainOfComputer();
                dcm = _dcBL.GetDomain(domainId);
                SetSecureFlags( dcm.SslMode );
                path = "LDAP://" + dcm.DomainControllerIP + GetLDAPPort();
                entry = new System.DirectoryServices.DirectoryEntry( path, dcm.UserName, dcm.Password, OAuthType );
                if ( entry != null )
                {
                    // This returns "" when the attribute is absent or empty, and the first value
                    // when it has several.
                    value = string.IsNullOrEmpty( entry.Properties[attributeName]?.Value?.ToString() ) ? "" : entry.Properties[attributeName][0].ToString();
                    if ( entry != null )
                        entry.Close();
                }
                if ( entry != null )
                    entry.Dispose();
                result = value;
            }
            catch ( Exception ex )
            {
                var methodBase = MethodBase.GetCurrentMethod();
                _eLogsBL.AddError( ExceptionType.Controller, string.Format( "IsFieldUpadted:{0}.{1},{2}", methodBase.DeclaringType.Name, methodBase.Name, ex.Message ) );
                // Callers can tell a failure (null) from an empty attribute ("").
                return null;
            }
            return result;
        }
    }
}
