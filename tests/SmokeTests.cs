namespace MythrilBrowser.Tests;

public class SmokeTests
{
    [Fact]
    public void PasswordHashRoundTrip()
    {
        var h = SecurityVault.HashPassword("Abcdefgh12");
        Assert.True(SecurityVault.VerifyPassword("Abcdefgh12", h));
        var bytes = SecurityVault.ProtectLocalBytes(new byte[] { 1, 2, 3 });
        Assert.Equal(new byte[] { 1, 2, 3 }, SecurityVault.UnprotectLocalBytes(bytes));
    }
}
