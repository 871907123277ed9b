using Xunit;
using Zero.Windows.Core;

public class SmokeTests
{
    [Fact]
    public void Uid() { Assert.Equal("ZERO-ABC", new SupabaseRemoteRegistry().UidForDevice("abc", "")); }
}
