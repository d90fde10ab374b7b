/*
 * Writes one CRLF-separated INI file that mixes comments, quoted values, repeated keys, malformed
 * lines and sections spelled in different cases. It then checks what IniFile.Load and its typed
 * getters return for each case.
 */
using Renbelia.Transport.Rp1210;
using Xunit;

namespace Renbelia.Tests.Rp1210;

public sealed class IniFileTests
{
    [Fact]
    public void Parses_the_rules_vendor_files_rely_on()
    {
        var path = Path.Combine(Path.GetTempPath(), $"renbelia-ini-{Guid.NewGuid():N}.ini");
        File.WriteAllText(path, string.Join("\r\n",
            "Loose=before any header",
            "; a comment line",
            "# another",
            "[Vendor]",
            "Name = Acme ; trailing comment",
            "Quoted=\"a;b\"",
            "Name=second value is ignored",
            "=no key",
            "no equals sign",
            "[]",
            "AfterBadHeader=still Vendor",
            "Devices=1, x, 3",
            "Flag=maybe",
            "No=n",
            "[device]",
            "DeviceID=7",
            "[VENDOR]",
            "Merged=yes"));
        try
        {
            var ini = IniFile.Load(path);

            // Keys before any header land in the section named by the empty string.
            Assert.Equal("before any header", ini.Get("", "Loose"));
            // The [VENDOR] section joins the earlier Vendor section under its first spelling;
            // neither the empty section nor "[]" appears in the list.
            Assert.Equal(["Vendor", "device"], ini.SectionNames.Order(StringComparer.Ordinal));
            // Section and key lookups ignore case, the first Name wins over the later one, and the
            // trailing comment and spaces are dropped.
            Assert.Equal("Acme", ini.Get("vendor", "NAME"));
            // Inside quotes the semicolon is part of the value, and the quotes themselves are
            // removed.
            Assert.Equal("a;b", ini.Get("Vendor", "Quoted"));
            // The "[]" line opens no section, so later keys stay in Vendor.
            Assert.Equal("still Vendor", ini.Get("Vendor", "AfterBadHeader"));
            Assert.Equal("yes", ini.Get("Vendor", "Merged"));
            Assert.Null(ini.Get("Vendor", "no equals sign"));
            // From "1, x, 3", the entry that is not a number is skipped.
            Assert.Equal([1, 3], ini.GetIntList("Vendor", "Devices"));
            Assert.Equal(7, ini.GetInt("Device", "DeviceID", 0));
            // "Acme" is not an integer, so the default 5 is returned.
            Assert.Equal(5, ini.GetInt("Vendor", "Name", 5));
            // "maybe" is not read as a boolean, so the default true is returned; "n" reads as
            // false.
            Assert.True(ini.GetBool("Vendor", "Flag", true));
            Assert.False(ini.GetBool("Vendor", "No", true));
            Assert.Empty(ini.GetList("Vendor", "Missing"));
        }
        finally { File.Delete(path); }
    }
}
