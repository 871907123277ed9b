/*
 * Checks FreeCastingQuota's 10-minute allowance and 30-minute cooldown. The first test runs with
 * no server config, so only the local file counts. The second runs with the stub, whose quota RPC
 * uses the same 600000 ms and 1800000 ms.
 */
using System.IO;
using Xunit;
using Zero.Windows.Core;

namespace Zero.Windows.Tests
{
    public class FreeCastingQuotaTests
    {
        [Fact]
        public void LocalQuotaIsSpentThenCoolsDownAndIsKeptInItsFile()
        {
            using (new StubServer(configured: false))
            {
                var quota = new FreeCastingQuota();
                Assert.True(quota.CanStart());
                Assert.Equal("Free casting remaining 10:00", quota.StatusText());
                // 600000 - 60000 = 540000 ms, which a new instance reads back from the file as
                // 09:00.
                Assert.Equal(540000, quota.RecordUsage(60000));
                Assert.Equal("Free casting remaining 09:00", new FreeCastingQuota().StatusText());
                Assert.Equal(0, quota.RecordUsage(600000));
                Assert.False(quota.CanStart());
                // The pattern lets a few seconds of the 30:00 cooldown pass before the text is
                // read.
                Assert.Matches("^Free casting renews in (29:5[0-9]|30:00)$", quota.StatusText());
                Assert.False(new FreeCastingQuota().CanStart());
            }
        }

        [Fact]
        public void TheServersFiguresWinAndTheLocalOnesStandInWhenItRefusesOrIsGone()
        {
            using (var server = new StubServer())
            {
                var file = Path.Combine(server.ZeroFolder, "free-casting-quota.json");
                Assert.Equal(540000, new FreeCastingQuota().RecordUsage(60000));
                File.Delete(file);
                var quota = new FreeCastingQuota();
                // The file was deleted, so 540000 can only be the stub's figure.
                Assert.Equal(540000, quota.Refresh());
                Assert.Equal(540000, new FreeCastingQuota().RemainingMs());
                Assert.Equal(0, quota.RecordUsage(600000));
                Assert.True(new FreeCastingQuota().CooldownRemainingMs() > 1790000);

                File.Delete(file);
                server.Stub.Dispose();
                // With the server gone and the file deleted, a fresh local allowance gives 600000
                // - 120000 = 480000.
                Assert.Equal(480000, new FreeCastingQuota().RecordUsage(120000));
            }
            using (new StubServer(key: "wrong-key"))
            {
                // The stub refuses the wrong key with 401, so the local figure is used.
                Assert.Equal(540000, new FreeCastingQuota().RecordUsage(60000));
            }
        }
    }
}
