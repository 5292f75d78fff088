/*
 * End-to-end tests of the service's Active Directory commands against the JSON directory stub:
 * each test queues command rows, runs one poll and waits for the change to land in directory.json.
 * The constructor resets the data files before every test, because xUnit builds a new instance per
 * test while the service and data folder are shared.
 */
using System.Linq;
using Xunit;
using static RennoVan.Tests.ServiceFixture;

namespace RennoVan.Tests
{
    [Collection("service")]
    public class ActiveDirectoryTests
    {
        private const string Pc1Dn = "CN=PC1,OU=Computers,DC=example,DC=test";
        private const string JdoeDn = "CN=jdoe,OU=Users,DC=example,DC=test";
        private const string G1 = "CN=G1,OU=Groups,DC=example,DC=test";
        private const string G2 = "CN=G2,OU=Groups,DC=example,DC=test";

        private readonly ServiceFixture _f;

        public ActiveDirectoryTests(ServiceFixture fixture)
        {
            _f = fixture;
            _f.Reset();
        }

        [Fact]
        public void AddToADGroup_AddsTheComputerToEachGroup()
        {
            _f.Send("AddToADGroup", "PC1", "G1:G2");
            _f.Poll();

            Assert.True(WaitFor(() => _f.Values(G1, "member").Contains(Pc1Dn) && _f.Values(G2, "member").Contains(Pc1Dn)));
            // jdoe is already in G1, so the add must append to member rather than replace it.
            Assert.Contains(JdoeDn, _f.Values(G1, "member"));
        }

        [Fact]
        public void RemoveFromADGroup_RemovesTheComputerFromTheListedGroupsOnly()
        {
            _f.Send("AddToADGroup", "PC1", "G1:G2");
            // Both rows are inserted before a single poll, and the expected result holds only if
            // they run in insertion order.
            _f.Send("RemoveFromADGroup", "PC1", "G1");
            _f.Poll();

            Assert.True(WaitFor(() => _f.Values(G2, "member").Contains(Pc1Dn) && !_f.Values(G1, "member").Contains(Pc1Dn)));
            Assert.Equal(new[] { JdoeDn }, _f.Values(G1, "member"));
        }

        [Fact]
        public void AddToManagedBy_ReplacesManagedBy_WithTheUserWithoutDomainPrefix_FromJsonWithOneBackslash()
        {
            // The C# literal yields JSON text with a single backslash before jdoe, which strict
            // JSON treats as an invalid escape; Insert is used because Send would serialise it as
            // a doubled backslash.
            _f.Insert("[{\"Cmd\":\"AddToManagedBy\",\"Name\":\"PC1\",\"Arg\":\"EXAMPLE\\jdoe\"}]");
            _f.Poll();

            Assert.True(WaitFor(() => _f.Values(Pc1Dn, "managedBy").SequenceEqual(new[] { JdoeDn })));
        }

        [Fact]
        public void ClearLapsPasswordTimestamp_RemovesTheExpirationTime()
        {
            _f.Send("ClearLapsPasswordTimestamp", "PC1", string.Empty);
            _f.Poll();

            Assert.True(WaitFor(() => _f.Values(Pc1Dn, "ms-Mcs-AdmPwdExpirationTime").Count == 0));
        }

        [Fact]
        public void DisableComputerAccount_SetsTheDisableBit()
        {
            _f.Send("DisableComputerAccount", "PC1", string.Empty);
            _f.Poll();

            // 4098 is 4096 with the ACCOUNTDISABLE flag, 2, added; Values returns each token's
            // text, so the number is compared as a string.
            Assert.True(WaitFor(() => _f.Values(Pc1Dn, "userAccountControl").SequenceEqual(new[] { "4098" })));
        }

        [Fact]
        public void MoveToOU_MovesTheComputerUnderTheOU()
        {
            _f.Send("MoveToOU", "PC1", "OU=Servers,DC=example,DC=test");
            _f.Poll();

            Assert.True(WaitFor(() => _f.Entry("CN=PC1,OU=Servers,DC=example,DC=test") != null));
            Assert.Null(_f.Entry(Pc1Dn));
            // The moved entry keeps its other attributes, shown here by sAMAccountName under the
            // new DN.
            Assert.Equal(new[] { "PC1$" }, _f.Values("CN=PC1,OU=Servers,DC=example,DC=test", "sAMAccountName"));
        }

        [Fact]
        public void SetComputerDescription_SetsTheDescription()
        {
            _f.Send("SetComputerDescription", "PC1", "Rack 4");
            _f.Poll();

            Assert.True(WaitFor(() => _f.Values(Pc1Dn, "description").SequenceEqual(new[] { "Rack 4" })));
        }

        [Fact]
        public void ClearComputerDescription_RemovesTheDescription()
        {
            _f.Send("ClearComputerDescription", "PC1", string.Empty);
            _f.Poll();

            Assert.True(WaitFor(() => _f.Values(Pc1Dn, "description").Count == 0));
        }

        [Fact]
        public void UnknownComputerOrGroup_ChangesNothing_AndTheNextCommandRuns()
        {
            _f.Send("AddToADGroup", "NOPE", "G1");
            // The first row names an unknown computer and the second lists an unknown group before
            // G2; G2 still receiving PC1 shows that each failure is skipped.
            _f.Send("AddToADGroup", "PC1", "NOGROUP:G2");
            _f.Poll();

            Assert.True(WaitFor(() => _f.Values(G2, "member").Contains(Pc1Dn)));
            Assert.Equal(new[] { JdoeDn }, _f.Values(G1, "member"));
        }

        [Fact]
        public void NamesWithFilterCharacters_MatchOnlyThemselves()
        {
            // Unescaped in an LDAP filter, PC* would be a wildcard matching PC1, and the
            // parentheses in LAB(2) would make the stub's filter parser throw; PC1's unchanged
            // description proves the names matched literally.
            _f.Send("SetComputerDescription", "PC*", "wildcard");
            _f.Send("SetComputerDescription", "LAB(2)", "parenthesis");
            _f.Poll();

            Assert.True(WaitFor(() => _f.Values("CN=LAB(2),OU=Computers,DC=example,DC=test", "description").SequenceEqual(new[] { "parenthesis" })));
            Assert.Equal(new[] { "Lab computer" }, _f.Values(Pc1Dn, "description"));
        }
    }
}
