/*
 * Runs ActiveDirectoryMember against a directory held in a temporary text file instead of a live
 * server. Each test instance writes that file and points AD_DIRECTORY_FILE at it. Each line gives
 * domain|account|display name|comma-separated groups. The tests check account, domain and group
 * lookups for the current Windows account, and how an unknown domain is reported.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Security.Principal;
using ActiveDirectoryLibrary;
using Xunit;

public class ActiveDirectoryMemberTests : IDisposable
{
    private const string Domain = ActiveDirectoryMember.AdIntraNormevioCoJp;
    private readonly string _file = Path.GetTempFileName();
    private readonly string _me = WindowsIdentity.GetCurrent().Name;
    private readonly ActiveDirectoryMember _ad = new ActiveDirectoryMember(Domain);

    public ActiveDirectoryMemberTests()
    {
        File.WriteAllLines(_file, new[]
        {
            "# test directory",
            $"{Domain}|{_me}|Current User|Readers,Staff",
            $"{Domain}|bob|Bob Other|Admins",
            $"other.example|carol|Carol Elsewhere|Readers",
        });
        // _ad is built by its field initializer before this line runs, so these tests rely on the
        // variable being read at lookup time, not at construction.
        Environment.SetEnvironmentVariable("AD_DIRECTORY_FILE", _file);
    }

    public void Dispose() => File.Delete(_file);

    [Fact]
    public void DomainMembership()
    {
        Assert.True(_ad.IsMember(out var name, out var ret));
        Assert.Equal(("Current User", "OK"), (name, ret));
        // Account names must match regardless of case: "BOB" finds the lower-case entry.
        Assert.True(_ad.IsDomainMember("BOB", Domain, out name, out _));
        Assert.Equal("Bob Other", name);
        // An account listed only under another domain is not a member of this one. The lookup
        // itself worked, so ret is still "OK" and the name is empty.
        Assert.False(_ad.IsDomainMember("carol", Domain, out name, out ret));
        Assert.Equal(("", "OK"), (name, ret));
        // For IsMember, an unknown domain comes back as a string starting "Error: " and no
        // exception is thrown.
        Assert.False(new ActiveDirectoryMember("missing.example").IsMember(out _, out ret));
        Assert.StartsWith("Error: ", ret);
    }

    [Fact]
    public void GroupMembership()
    {
        // Group names must also match regardless of case: "staff" finds Staff.
        Assert.True(_ad.IsGroupMember("staff", out var name));
        Assert.Equal("Current User", name);
        Assert.False(_ad.IsGroupMember("Admins", out name));
        Assert.Equal("", name);
        // IsGroupMember, by contrast, lets an unreachable domain surface as
        // PrincipalServerDownException.
        Assert.Throws<PrincipalServerDownException>(() => new ActiveDirectoryMember("missing.example").IsGroupMember("Staff", out _));
    }

    [Fact]
    public void GroupNames()
    {
        Assert.True(_ad.GetCurrentUserBelongedGroupNames(out var groups, out var ret));
        // Groups come back in the order the file lists them.
        Assert.Equal(new[] { "Readers", "Staff" }, groups);
        Assert.Equal("OK", ret);
        // An account with no entry in this domain gives false, an empty list and "Error: No
        // member.".
        Assert.False(_ad.GetUserBelongedGroupNames("carol", out groups, out ret));
        Assert.Empty(groups);
        Assert.Equal("Error: No member.", ret);
    }

    [Fact]
    public void Version() =>
        Assert.Equal(typeof(ActiveDirectoryMember).Assembly.GetName().Version.ToString(), ActiveDirectoryMember.GetVersion());
}
