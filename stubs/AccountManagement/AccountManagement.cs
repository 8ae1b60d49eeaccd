// Stand-in for System.DirectoryServices.AccountManagement (not in Mono; the Active Directory behind it is a
// sign-in service). Only the members ActiveDirectoryLibrary calls. It answers from a directory file named by the
// environment variable AD_DIRECTORY_FILE: one user a line, blank lines and lines starting with # ignored:
//   domain|user name|display name|group,group,...
// e.g.  ad.intra.corp.example|alice|Alice Example|Readers,Staff
// Names compare ignoring case. A domain the file lacks (or no file set) cannot be contacted
// (PrincipalServerDownException); a user the file lacks is not found (null); a group that no user of the domain
// belongs to is not found (NoMatchingPrincipalException). On Linux under Mono the current user
// (WindowsIdentity.GetCurrent().Name) is the Unix user name, e.g. root.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType { Domain = 1 }

    public enum IdentityType { SamAccountName = 0 }

    public class PrincipalServerDownException : Exception
    {
        public PrincipalServerDownException(string message) : base(message) { }
    }

    public class NoMatchingPrincipalException : Exception
    {
        public NoMatchingPrincipalException(string message) : base(message) { }
    }

    public class PrincipalContext : IDisposable
    {
        private List<string[]> _users;

        public PrincipalContext(ContextType contextType, string name)
        {
            var path = Environment.GetEnvironmentVariable("AD_DIRECTORY_FILE");
            _users = (string.IsNullOrEmpty(path) ? new string[0] : File.ReadAllLines(path))
                .Where(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith("#"))
                .Select(l => l.Split('|').Select(f => f.Trim()).ToArray())
                .Where(f => f.Length == 4 && string.Equals(f[0], name, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (_users.Count == 0)
                throw new PrincipalServerDownException("The server could not be contacted.");
        }

        internal List<string[]> Users => _users ?? throw new ObjectDisposedException(nameof(PrincipalContext));

        public void Dispose() => _users = null;
    }

    public class Principal : IDisposable
    {
        private readonly string[] _groups;

        internal Principal(string name, string displayName, string[] groups)
        {
            Name = name;
            DisplayName = displayName;
            _groups = groups;
        }

        public string Name { get; }

        public string DisplayName { get; }

        public bool IsMemberOf(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            if (!context.Users.Any(u => Groups(u).Contains(identityValue, StringComparer.OrdinalIgnoreCase)))
                throw new NoMatchingPrincipalException("No principal matching the specified parameters was found.");
            return _groups.Contains(identityValue, StringComparer.OrdinalIgnoreCase);
        }

        public IEnumerable<Principal> GetGroups()
        {
            return _groups.Select(g => new Principal(g, g, new string[0])).ToList();
        }

        public override string ToString() => Name;

        // Holds nothing to release here; the real principal releases its directory entry.
        public void Dispose() { }

        internal static string[] Groups(string[] user) =>
            user[3].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(g => g.Trim()).ToArray();
    }

    public class UserPrincipal : Principal
    {
        private UserPrincipal(string[] user) : base(user[1], user[2], Groups(user)) { }

        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            var user = context.Users.FirstOrDefault(u => string.Equals(u[1], identityValue, StringComparison.OrdinalIgnoreCase));
            return user == null ? null : new UserPrincipal(user);
        }
    }
}
