using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common
{
    /// <summary>The directory the security provider checks accounts against.</summary>
    public enum SecurityType
    {
        ActiveDirectory
    }

    /// <summary>The security-provider call a process hands on to the service to run for it.</summary>
    public enum SecurityProviderMethodType
    {
        GetAllDomainUsers,
        GetAllDomainGroups,
        GetCacheIdentityOfUser,
        GetDomainName,
        GetUserDNs,
        GetGroupDNs,
        Initialize,
        VerifyConnection,
        VerifyUser,
        VerifyUserWithUserRepresentation,
        AuthorizeUserUsingGroups,
        GetDNOfUser
    }

    /// <summary>
    /// A security-provider call with its arguments and the provider's connection settings, sent to
    /// the service's management port to be run there.
    /// </summary>
    public class SecurityVerificationParams : ICompactSerializable
    {
        public SecurityType SecurityType { get; set; }
        public SecurityProviderMethodType MethodType { get; set; }
        public string InitParamDomainController { get; set; }
        public int InitParamSecondaryPort { get; set; }
        public string InitParamSecondaryDomainController { get; set; }
        public bool InitParamSwitchToSecondary { get; set; }
        public UserInfo UserInformation { get; set; }
        public string SearchBase { get; set; }
        public string[] UserIds { get; set; }
        public string NewUserDn { get; set; }
        public string NewUserName { get; set; }
        public string UserName { get; set; }
        public string Pass { get; set; }
        public Group[] Groups { get; set; }
        public string AdminUserId { get; set; }
        public string AdminPass { get; set; }

        public void Serialize(CompactWriter writer)
        {
            writer.Write((int)SecurityType);
            writer.Write((int)MethodType);
            writer.WriteObject(InitParamDomainController);
            writer.Write(InitParamSecondaryPort);
            writer.WriteObject(InitParamSecondaryDomainController);
            writer.Write(InitParamSwitchToSecondary);
            writer.Write(UserInformation != null);
            if (UserInformation != null)
            {
                writer.WriteObject(UserInformation.UserId);
                writer.WriteObject(UserInformation.Password);
                writer.WriteObject(UserInformation.UserDn);
            }
            writer.WriteObject(SearchBase);
            writer.WriteObject(UserIds);
            writer.WriteObject(NewUserDn);
            writer.WriteObject(NewUserName);
            writer.WriteObject(UserName);
            writer.WriteObject(Pass);
            writer.WriteObject(Groups);
            writer.WriteObject(AdminUserId);
            writer.WriteObject(AdminPass);
        }

        public void Deserialize(CompactReader reader)
        {
            SecurityType = (SecurityType)reader.ReadInt32();
            MethodType = (SecurityProviderMethodType)reader.ReadInt32();
            InitParamDomainController = reader.ReadObject() as string;
            InitParamSecondaryPort = reader.ReadInt32();
            InitParamSecondaryDomainController = reader.ReadObject() as string;
            InitParamSwitchToSecondary = reader.ReadBoolean();
            if (reader.ReadBoolean())
                UserInformation = new UserInfo { UserId = reader.ReadObject() as string, Password = reader.ReadObject() as string, UserDn = reader.ReadObject() as string };
            SearchBase = reader.ReadObject() as string;
            UserIds = reader.ReadObject() as string[];
            NewUserDn = reader.ReadObject() as string;
            NewUserName = reader.ReadObject() as string;
            UserName = reader.ReadObject() as string;
            Pass = reader.ReadObject() as string;
            Groups = reader.ReadObject() as Group[];
            AdminUserId = reader.ReadObject() as string;
            AdminPass = reader.ReadObject() as string;
        }
    }
}
