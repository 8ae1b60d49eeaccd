/*
 * Answers Active Directory questions about a Windows account: whether a user is found in a domain,
 * whether the current user is in a named group, and which groups a user belongs to. An instance
 * keeps one domain name from its constructor, and the instance shortcuts pass it on to the methods
 * that take a domain. The "current user" variants read the account name from the process's Windows
 * identity. Several methods report through out parameters: a bool for the answer, a display name
 * or group list, and a status string of "OK" or "Error: " plus the exception message.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Reflection;
using System.Security.Principal;

namespace ActiveDirectoryLibrary
{
    public class ActiveDirectoryMember
    {
        /// <summary>
        /// Domain passed on by IsMember, IsGroupMember and GetUserBelongedGroupNames; it is set
        /// once and not checked here.
        /// </summary>
        private readonly string _domain;

        public const string AdIntraNormevioCoJp = "ad.intra.corp.example";

        public ActiveDirectoryMember(string domain)
        {
            _domain = domain;
        }

        public static string GetVersion()
        {
            // Returns the version of the assembly that contains this class, as four dotted parts.
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        public bool IsMember(out string displayName, out string sRet)
        {
            return IsCurrentUserDomainMember(_domain, out displayName, out sRet);
        }

        public bool IsGroupMember(string customGroup, out string displayName)
        {
            return IsDomainGroupMember(_domain, customGroup, out displayName);
        }

        # region 指定されたドメインに所属している？

        /// <summary>
        /// 実行者（ユーザ）が指定ドメインに所属しているか
        /// </summary>
        public bool IsCurrentUserDomainMember(string domainName, out string displayName, out string sRet)
        {
            var userName = WindowsIdentity.GetCurrent().Name;
            return IsDomainMember(userName, domainName, out displayName, out sRet);
        }

        public bool IsDomainMember(string userName, string domainName, out string displayName, out string sRet)
        {
            // Both outputs are set before the try so they are assigned on every path; if the
            // lookup throws, displayName keeps the user name and sRet takes the error.
            sRet = "OK";
            displayName = userName;

            try
            {
                using var context = new PrincipalContext(ContextType.Domain, domainName);
                using var principal = UserPrincipal.FindByIdentity(context, userName);
                if (principal != null)
                {
                    displayName = principal.DisplayName;

                    return true;
                }

                // A user who is not found is not an error: the result is false, sRet stays "OK"
                // and the display name is emptied.
                displayName = string.Empty;
                return false;
            }
            catch (Exception e)
            {
                sRet = "Error: " + e.Message;
                return false;
            }
        }

        # endregion


        # region 指定されたドメインのグループに所属しているか

        // 引き数に指定するドメイン名はActiveDirectoryに設定されているものと一致させる
        public bool IsDomainGroupMember(string domainName, string customGroup, out string displayName)
        {
            // There is no try here, so a failure to reach the domain or to look up the user
            // reaches the caller as an exception instead of a false result.
            using var ctx = new PrincipalContext(ContextType.Domain, domainName);

            // Find user account. 
            using var userPrincipal = UserPrincipal.FindByIdentity(ctx, WindowsIdentity.GetCurrent().Name);

            if (userPrincipal != null)
            {
                // Verify group membership. 
                if (userPrincipal.IsMemberOf(ctx, IdentityType.SamAccountName, customGroup))
                {
                    displayName = userPrincipal.DisplayName;
                    return true;
                }
                else
                {
                    displayName = string.Empty;
                    return false;
                }
            }
            // A user who is not found gives the same result as a user outside the group.
            displayName = string.Empty;
            return false;
        }

        # endregion


        # region ログイン名からグループ名を取得する

        public bool GetCurrentUserBelongedGroupNames(out List<string> groupNames, out string sRet)
        {
            var userName = WindowsIdentity.GetCurrent().Name;
            return GetUserBelongedGroupNames(userName, out groupNames, out sRet);
        }

        public bool GetUserBelongedGroupNames(string userName, out List<string> groupNames, out string sRet)
        {
            return GetUserBelongedDomainGroupNames(_domain, userName, out groupNames, out sRet);
        }

        public bool GetUserBelongedDomainGroupNames(string domainName, string userName, out List<string> groupNames,
            out string sRet)
        {
            // The list is created first so the caller gets an empty, non-null list on every
            // failure path.
            groupNames = new List<string>();

            using (var context = new PrincipalContext(ContextType.Domain, domainName))
            {
                try
                {
                    var userPrincipal = UserPrincipal.FindByIdentity(context, userName);
                    if (userPrincipal == null)
                    {
                        sRet = "Error: No member.";
                        return false;
                    }

                    // Each group the user belongs to is added as its ToString text.
                    groupNames.AddRange(
                        userPrincipal.GetGroups().Select(groupPrincipal => groupPrincipal.ToString())
                    );
                }
                catch (Exception e)
                {
                    sRet = "Error: " + e.Message;
                    return false;
                }

                // Reached only when the lookup and the group listing both succeed; a user in no
                // groups still gets true with an empty list.
                sRet = "OK";
                return true;
            }
        }

        # endregion
    }
}
