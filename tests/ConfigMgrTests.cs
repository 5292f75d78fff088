/*
 * End-to-end tests of the service's ConfigMgr commands: each test queues a command row, polls, and
 * waits for site.json, the SMS Provider stub's data, to show the change. It then checks that other
 * resources and collections are untouched, after the constructor has reset the data files.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using RennoVan.Common;
using Xunit;
using static RennoVan.Tests.ServiceFixture;

namespace RennoVan.Tests
{
    [Collection("service")]
    public class ConfigMgrTests
    {
        private readonly ServiceFixture _f;

        public ConfigMgrTests(ServiceFixture fixture)
        {
            _f = fixture;
            _f.Reset();
        }

        [Fact]
        public void AddToCollection_AddsOneDirectRuleToEachCollection_AndRefreshesWhereAdded()
        {
            _f.Send("AddToCollection", "PC1", "ABC00010:ABC00011");
            _f.Poll();

            Assert.True(WaitFor(() => _f.RuleIds("ABC00010").Contains(Pc1) && _f.Collection("ABC00010")["LastRefreshRequest"] != null));
            Assert.Single(_f.RuleIds("ABC00011"), Pc1);
            // Nothing was added to ABC00011, so it must keep a single PC1 rule and get no refresh
            // request.
            Assert.Null(_f.Collection("ABC00011")["LastRefreshRequest"]);
        }

        [Fact]
        public void RemoveFromCollection_RemovesTheResourcesRuleOnly()
        {
            _f.Send("RemoveFromCollection", "PC1", "ABC00011:ABC00010");
            _f.Poll();

            // The rule of resource 16777230 stays in both collections, and only PC1's rule goes.
            Assert.True(WaitFor(() => _f.RuleIds("ABC00011").SequenceEqual(new[] { "16777230" })));
            Assert.Equal(new[] { "16777230" }, _f.RuleIds("ABC00010"));
        }

        [Fact]
        public void RemoveFromOSDCollection_RemovesTheRule_AndClearsPxeOnTheFirstPollAfterFiveMinutes()
        {
            _f.Send("RemoveFromOSDCollection", "PC1", "ABC00012");
            _f.Poll();
            Assert.True(WaitFor(() => _f.RuleIds("ABC00012").Count == 0));

            _f.Poll();
            // Within five minutes of the removal, the next poll leaves PC1's PXE record in place.
            Assert.Contains(Pc1, _f.ResourceIds("SMS_LastPXEAdvertisement"));

            // PxeList is a non-public instance property read by reflection, so renaming it breaks
            // this test; moving each pending When back five minutes makes the entries due on the
            // next poll.
            var pxeList = (IList)typeof(global::RennoVan.RennoVan).GetProperty("PxeList", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_f.Service);
            foreach (PxeClearResource pxe in pxeList)
            {
                pxe.When = pxe.When.AddMinutes(-5);
            }

            _f.Poll();
            Assert.Equal(new[] { "16777230" }, _f.ResourceIds("SMS_LastPXEAdvertisement"));
        }

        [Fact]
        public void ClearPXEFlag_DeletesTheResourcesLastPxeAdvertisement()
        {
            _f.Send("ClearPXEFlag", "PC1", string.Empty);
            _f.Poll();

            Assert.True(WaitFor(() => _f.ResourceIds("SMS_LastPXEAdvertisement").SequenceEqual(new[] { "16777230" })));
        }

        [Fact]
        public void DeleteDiscoveredSystems_DeletesHighResourceIdsOfTheName_AndKeepsTheLowOne()
        {
            _f.Send("DeleteDiscoveredSystems", "pc2", string.Empty);
            _f.Poll();

            Assert.True(WaitFor(() => _f.ResourceIds("SMS_R_System").SequenceEqual(new[] { Pc1, "16777230" })));
        }

        [Fact]
        public void DeleteUDA_DeletesTheResourcesRelationshipsOnly()
        {
            _f.Send("DeleteUDA", "PC1", string.Empty);
            _f.Poll();

            Assert.True(WaitFor(() => _f.ResourceIds("SMS_UserMachineRelationship").SequenceEqual(new[] { "16777230" })));
        }
    }
}
