/*
 * Checks two standalone pieces: the password vault's file round-trip and the output of the
 * site-theme script builder for enabled and disabled themes.
 */
using System.Text;

namespace MythrilBrowser.Tests;

public class ThemeAndPasswordTests
{
    [Fact]
    public void PasswordVault_SavesUpdatesDeletesAndReadsBackEncrypted()
    {
        var dir = AccountServiceTests.NewDir();
        var vault = new PasswordVault(dir);
        vault.AddOrUpdate("example.com", "ada", "Ilk-Sifre-123");
        // Saving the same site and username again updates the entry, so only one example.com entry
        // remains, holding the newer password.
        vault.AddOrUpdate("example.com", "ada", "Yeni-Sifre-456");
        vault.AddOrUpdate("other.org", "bob", "Diger-Sifre-789");
        var ada = Assert.Single(vault.GetAll(), e => e.Site == "example.com");
        Assert.Equal("Yeni-Sifre-456", ada.Password);
        Assert.False(string.IsNullOrEmpty(ada.Id));
        vault.Remove(vault.GetAll().First(e => e.Site == "other.org").Id);

        // A second vault opened on the same folder reads back the remaining entry with its Id. The
        // raw file shows neither the password nor the site as UTF-8 text.
        var again = Assert.Single(new PasswordVault(dir).GetAll());
        Assert.Equal((ada.Id, "ada", "Yeni-Sifre-456"), (again.Id, again.Username, again.Password));
        var raw = Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(dir, "passwords.dat")));
        Assert.DoesNotContain("Yeni-Sifre-456", raw);
        Assert.DoesNotContain("example.com", raw);
    }

    [Fact]
    public void SiteThemeScript_EmbedsValuesEscapedAndDisabledRemoves()
    {
        var js = AdBlocker.BuildSiteThemeScript(true, "#ff0000", "#101010", "#eeeeee", "data:image/png;base64,AAAA", 0.5, "Georgia, serif", "p{x:1}\"');alert(1)//");
        Assert.Contains("mythril-site-theme", js);
        // An opacity of 0.5 is expected as an rgba overlay colour, and the other values appear
        // verbatim.
        foreach (var v in new[] { "#ff0000", "#101010", "#eeeeee", "data:image/png;base64,AAAA", "rgba(0,0,0,0.5)", "Georgia, serif" })
            Assert.Contains(v, js);
        // The quote in the custom CSS stays inside its JSON string literal.
        Assert.Contains("c+=\"p{x:1}\\u0022\\u0027);alert(1)//\";", js);

        // A disabled theme yields only a script that removes the existing style element; it
        // creates nothing.
        var off = AdBlocker.BuildSiteThemeScript(false, null, null, null, null, 0, null, null);
        Assert.Contains("getElementById('mythril-site-theme')", off);
        Assert.Contains(".remove()", off);
        Assert.DoesNotContain("createElement", off);
    }
}
