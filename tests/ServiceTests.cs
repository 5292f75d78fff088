/*
 * Each test queues commands for the service with Send or Insert, calls Poll, then waits for a file
 * written by a shell command to show that a command ran. Flags lets reflection reach non-public
 * members of RennoVan: PollingTimer, MaxRunTimeMinutes and RuntimeTimer_Elapsed. Tests that halt
 * the service or move its database restore them in finally blocks, because later tests share the
 * same fixture.
 */
using System.IO;
using RennoVan.ConfigMgr;
using Xunit;
using static RennoVan.Tests.ServiceFixture;

namespace RennoVan.Tests
{
    /// <summary>
    /// xUnit does not run tests in the same collection in parallel, so these tests never touch the
    /// shared service at the same time.
    /// </summary>
    [Collection("service")]
    public class ServiceTests
    {
        private readonly ServiceFixture _f;

        public ServiceTests(ServiceFixture fixture)
        {
            _f = fixture;
            // xUnit builds a new instance for each test, so Reset runs before every test.
            _f.Reset();
        }

        [Fact]
        public void Start_ReadsTheSiteDatabase_AndSkipsMessagesOlderThanTheStart()
        {
            _f.Send("Custom", "PC1", "sh -c 'echo new > start.txt'");
            _f.Poll();

            Assert.True(WaitFor(() => _f.ReadText("start.txt") == "new"));
            Assert.Null(_f.ReadText("old.txt"));
        }

        [Fact]
        public void Start_WhenTheSiteDatabaseCantBeRead_StartsNoPolling()
        {
            var db = Path.Combine(_f.Data, "CM_ABC.db");
            // The new TestService finds no database at this path, so it cannot read it.
            File.Move(db, db + ".moved");
            var failed = new TestService();
            try
            {
                failed.Start();

                var pollingTimer = (System.Timers.Timer)typeof(global::RennoVan.RennoVan).GetProperty("PollingTimer", Flags).GetValue(failed);
                Assert.False(pollingTimer.Enabled);
            }
            finally
            {
                File.Move(db + ".moved", db);
                // Reconnecting after the move back lets later tests use the provider again.
                CmUtils.Connect();
            }
        }

        [Fact]
        public void Stop_DisconnectsFromTheSmsProvider()
        {
            _f.Service.Halt();
            try
            {
                _f.Send("AddToCollection", "PC1", "ABC00010");
                _f.Send("Custom", "PC1", "sh -c 'echo done > stop.txt'");
                _f.Poll();

                // The Custom command still runs after Halt, but no Pc1 rule appears in ABC00010.
                Assert.True(WaitFor(() => _f.ReadText("stop.txt") == "done"));
                Assert.DoesNotContain(Pc1, _f.RuleIds("ABC00010"));
            }
            finally
            {
                CmUtils.Connect();
            }
        }

        [Fact]
        public void Poll_RunsOnlyServerCommands_AndGoesOnPastBadOnes()
        {
            // This batch is for another command type, so Poll must not run its AddToCollection.
            _f.Insert("[{\"Cmd\":\"AddToCollection\",\"Name\":\"PC1\",\"Arg\":\"ABC00010\"}]", "OtherCommand");
            _f.Insert("[{\"Cmd\":");
            _f.Insert(string.Empty);
            _f.Insert("[]");
            // This command runs only if Poll got past the malformed, empty and foreign entries
            // above.
            _f.Send("Custom", "PC1", "sh -c 'echo ok > poll.txt'");
            _f.Poll();

            Assert.True(WaitFor(() => _f.ReadText("poll.txt") == "ok"));
            Assert.DoesNotContain(Pc1, _f.RuleIds("ABC00010"));
        }

        [Fact]
        public void Custom_RunsInScriptFolder_WithResourceIdInAnyCase()
        {
            // The placeholder is lowercase; the output must still equal Pc1.
            _f.Send("Custom", "PC1", "sh -c 'echo %resourceid% > out.txt'");
            _f.Poll();

            Assert.True(WaitFor(() => _f.ReadText("out.txt") == Pc1));
        }

        [Fact]
        public void Custom_ProgramStillRunningAfterFiveMinutes_IsKilled()
        {
            // $$ writes the shell's pid, and exec makes sleep take over that same pid, so the test
            // watches the sleeping process.
            _f.Send("Custom", "PC1", "sh -c 'echo $$ > pid.txt; exec sleep 600'");
            _f.Poll();
            Assert.True(WaitFor(() => int.TryParse(_f.ReadText("pid.txt"), out _)));
            var process = System.Diagnostics.Process.GetProcessById(int.Parse(_f.ReadText("pid.txt")));

            Assert.False(process.WaitForExit(500));
            var maxRunTime = typeof(global::RennoVan.RennoVan).GetProperty("MaxRunTimeMinutes", Flags);
            // With a limit of 0, any running program is over its time, so calling the handler
            // directly should kill it.
            maxRunTime.SetValue(_f.Service, 0);
            try
            {
                typeof(global::RennoVan.RennoVan).GetMethod("RuntimeTimer_Elapsed", Flags).Invoke(_f.Service, new object[] { null, null });
            }
            finally
            {
                // Putting back 5 leaves the shared service with its five-minute limit for later
                // tests.
                maxRunTime.SetValue(_f.Service, 5);
            }

            Assert.True(process.WaitForExit(5000));
        }

        /// <summary>
        /// NonPublic with Instance finds the service's private instance members.
        /// </summary>
        private const System.Reflection.BindingFlags Flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
    }
}
