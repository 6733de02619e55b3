/*
 * Checks the L text table: loading a language by code, formatting its strings with arguments, and
 * falling back when the code is unknown. It also checks that each listed language's JSON file
 * under src/TelneRen/Texts has the same keys.
 */
using System.Text.Json;
using Xunit;

namespace TelneRen.Tests;

public class LTests
{
    [Fact]
    public void formatsInTheLanguageAndKeepsItOnAnUnknownCode()
    {
        L.i.load("en-us");
        Assert.Equal("Topped up 10,000 ₫.", L.i.f("Info_ToastChargedFormat", "10,000"));
        Assert.Equal("Ends in 2:05", L.i.f("Charge_SessionWaitCountdownFormat", 2, 5));

        // An unknown code leaves the previously loaded en-us in place, and a missing key comes
        // back as the key itself.
        L.i.load("xx-yy");
        Assert.Equal("en-us", L.i.code);
        Assert.Equal("No_Such_Key", L.i["No_Such_Key"]);
        L.i.load("vi-vn");
        Assert.Equal("Còn 3 phút.", L.i.f("Info_ToastRemainFormat", 3));
    }

    [Fact]
    public void everyLanguageHasTheSameKeys()
    {
        var languages = L.getList();
        Assert.Equal(new[] { "en-us", "vi-vn" }, languages.Select(i => i.code));

        // Climbs five folders from the test output directory to reach the app's text files.
        var dir = Path.Combine(AppContext.BaseDirectory, "../../../../../src/TelneRen/Texts");
        var keys = languages.Select(i => JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(dir, i.code + ".json")))!.Keys.Order());
        // Compares the sorted keys of the first and last language, which with the two listed
        // languages covers them all.
        Assert.Equal(keys.First(), keys.Last());
    }
}
