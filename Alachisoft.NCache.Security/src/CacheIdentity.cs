/*
 * An IIdentity describing a directory user: account name, display name, mail, principal name,
 * title, company, and two flags for login and super-user. It can be built empty, from explicit
 * values, or from any of three directory entry types: an LdapForNet entry, a
 * System.DirectoryServices entry or a protocols search result. Each of those reads the same six
 * attributes and keeps only the first value of each. Instances travel through NCache compact
 * serialization, which writes and reads the eight fields in one fixed order.
 */
using System;
using System.Security.Principal;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;
using Alachisoft.NCache.Common.DataStructures.Clustered;

using LdapForNet;
using static LdapForNet.Native.Native;
using DirectoryEntry = LdapForNet.LdapEntry;
using System.DirectoryServices.Protocols;

namespace Alachisoft.NCache.Security
{
    /// <summary>
    /// Marked Serializable as well as ICompactSerializable, so both serialization paths can carry
    /// it.
    /// </summary>
    [Serializable]
    public class CacheIdentity : IIdentity, ICompactSerializable
    {
        private string userId;
        private bool login;
        private bool isSuperUser;
        private string fullName;
        private string userEmail;
        private string principalName;
        private string userTitle;
        private string userCompany;
      
        #region Constructors
        /// <summary>
        /// Leaves every string empty rather than null and both flags false, the state that
        /// Deserialize later overwrites.
        /// </summary>
        public CacheIdentity()
        {
            userId = string.Empty;
            login = false;
            isSuperUser = false;

            fullName = string.Empty;
            userEmail = string.Empty;
            principalName = string.Empty;
            userTitle = string.Empty;
            userCompany = string.Empty;
        }
        /// <summary>
        /// Each attribute takes its first value when present and non-empty, otherwise an empty
        /// string; for example, an entry without 'mail' gets UserEmail ''. Every entry passed in is
        /// marked logged in and super-user, whatever its attributes.
        /// </summary>
        public CacheIdentity(DirectoryEntry userLDAPDirEnt)
        {
            userId = userLDAPDirEnt.Attributes.TryGetValue("sAMAccountName", out var SAMAcount) && SAMAcount.Count > 0
                    ? SAMAcount[0].ToString() : string.Empty;

            fullName = userLDAPDirEnt.Attributes.TryGetValue("cn", out var FullName) && FullName.Count > 0 
                    ? FullName[0].ToString() : string.Empty;

            userEmail = userLDAPDirEnt.Attributes.TryGetValue("mail", out var UserEmail) && UserEmail.Count > 0
                    ? UserEmail[0].ToString() : string.Empty;

            principalName = userLDAPDirEnt.Attributes.TryGetValue("userPrincipalName", out var Principal) && Principal.Count > 0
                    ? Principal[0].ToString() : string.Empty;

            userTitle = userLDAPDirEnt.Attributes.TryGetValue("title", out var Title) && Title.Count > 0
                    ? Title[0].ToString() : string.Empty;

            userCompany = userLDAPDirEnt.Attributes.TryGetValue("company", out var Company) && Company.Count > 0
                    ? Company[0].ToString() : string.Empty;
            
            login = true;
            isSuperUser = true;

        }
        /// <summary>
        /// Stores the values exactly as given, nulls included; no defaults are applied.
        /// </summary>
        public CacheIdentity(string uId, bool islogin, bool isAdmin, string userName, string email, string uPrincipal, string uTitle, string uCompany)
        {
            userId = uId;
            login = islogin;
            isSuperUser = isAdmin;
            fullName = userName;
            userEmail = email;
            principalName = uPrincipal;
            userTitle = uTitle;
            userCompany = uCompany;
        }
        /// <summary>
        /// Value is null when a property has no values, which guards the read of index 0. A
        /// multi-valued property contributes only its first value.
        /// </summary>
        public CacheIdentity(System.DirectoryServices.DirectoryEntry userDirEnt)
        {
            System.DirectoryServices.PropertyValueCollection ValCol = userDirEnt.Properties["sAMAccountName"];
            userId = (ValCol.Value != null) ? Convert.ToString(ValCol[0]) : string.Empty;

            ValCol = userDirEnt.Properties["cn"];
            fullName = (ValCol.Value != null) ? Convert.ToString(ValCol[0]) : string.Empty;

            ValCol = userDirEnt.Properties["mail"];
            userEmail = (ValCol.Value != null) ? Convert.ToString(ValCol[0]) : string.Empty;

            ValCol = userDirEnt.Properties["userPrincipalName"];
            principalName = (ValCol.Value != null) ? Convert.ToString(ValCol[0]) : string.Empty;

            ValCol = userDirEnt.Properties["title"];
            userTitle = (ValCol.Value != null) ? Convert.ToString(ValCol[0]) : string.Empty;

            ValCol = userDirEnt.Properties["company"];
            userCompany = (ValCol.Value != null) ? Convert.ToString(ValCol[0]) : string.Empty;
            login = true;
            isSuperUser = true;
        }
        /// <summary>
        /// A missing attribute (null) and an empty one both fall back to an empty string.
        /// </summary>
        public CacheIdentity(SearchResultEntry userLDAPDirEnt)
        {
            DirectoryAttribute attrib = userLDAPDirEnt.Attributes["sAMAccountName"];
            userId = (attrib != null && attrib.Count > 0) ? attrib[0].ToString() : string.Empty;

            attrib = userLDAPDirEnt.Attributes["cn"];
            fullName = (attrib != null && attrib.Count > 0) ? attrib[0].ToString() : string.Empty;

            attrib = userLDAPDirEnt.Attributes["mail"];
            userEmail = (attrib != null && attrib.Count > 0) ? attrib[0].ToString() : string.Empty;

            attrib = userLDAPDirEnt.Attributes["userPrincipalName"];
            principalName = (attrib != null && attrib.Count > 0) ? attrib[0].ToString() : string.Empty;

            attrib = userLDAPDirEnt.Attributes["title"];
            userTitle = (attrib != null && attrib.Count > 0) ? attrib[0].ToString() : string.Empty;

            attrib = userLDAPDirEnt.Attributes["company"];
            userCompany = (attrib != null && attrib.Count > 0) ? attrib[0].ToString() : string.Empty;
            login = true;
            isSuperUser = true;
        }
        #endregion


        #region Properties

        public string UserEmail
        {
            get { return userEmail; }
            set { userEmail = value; }
        }

        public string UserPrincipalName
        {
            get { return principalName; }
            set { principalName = value; }
        }

        public string UserTitle
        {
            get { return userTitle; }
            set { userTitle = value; }
        }

        public string UserCompany
        {
            get { return userCompany; }
            set { userCompany = value; }
        }

        #endregion

        #region IIdentity Members

        /// <summary>
        /// The type of authentication used.
        /// </summary>
        public string AuthenticationType
        {
            // The same constant for every instance, whichever constructor built it.
            get
            {
                return "NCache";
            }
        }

        /// <summary>
        /// Whether the identity is authenticated.
        /// </summary>
        public bool IsAuthenticated
        {
            // Settable, so callers can mark an identity logged in or out after construction. The
            // three directory-entry constructors always set it to true.
            get
            {
                return login;
            }

            set 
            {
                login = value;            
            }
        }

        /// <summary>
        /// UserId of the logged in User.
        /// </summary>
        public string Name
        {
            // Returns the account name (sAMAccountName for directory-built identities), which the
            // authorization providers lower-case to match against administrator ids.
            get
            {
                return userId;
            }

            set { userId = value; }
        }
        public bool IsSuperUser
        {
            get { return isSuperUser; }
            set { isSuperUser = value; }
        }
        public string UserFullName
        {
            get { return fullName; }
            set { fullName = value; }
        }
        #endregion

        #region ICompactSerializale Members

        /// <summary>
        /// Reads fields in exactly the order Serialize writes them: userId, login, isSuperUser,
        /// then the five strings. Reordering or adding a field on one side only would misread every
        /// field after it.
        /// </summary>
        public void Deserialize(CompactReader reader)
        {
            userId = (string)reader.ReadObject();
            login = reader.ReadBoolean();

            isSuperUser = reader.ReadBoolean();
            fullName = (string)reader.ReadObject();
            userEmail = (string)reader.ReadObject();
            principalName = (string)reader.ReadObject();
            userTitle = (string)reader.ReadObject();
            userCompany = (string)reader.ReadObject();
        }

        /// <summary>
        /// Strings go through WriteObject, which also carries null; the two flags are written as
        /// raw booleans.
        /// </summary>
        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(userId);
            writer.Write(login);

            writer.Write(isSuperUser);
            writer.WriteObject(fullName);
            writer.WriteObject(userEmail);
            writer.WriteObject(principalName);
            writer.WriteObject(userTitle);
            writer.WriteObject(userCompany);
        }

        #endregion
    }
}
