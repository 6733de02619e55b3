/*
 * Pure checks of model helpers with no counter: Money formatting and capped parsing, and
 * order-block ranges that wrap past midnight. It also covers normalising end-warning minutes and
 * pay methods, and the client password rule and its hashes.
 */
using Kafe;
using TelneRen;
using Xunit;

namespace TelneRen.Tests;

public class ModelTests
{
    [Fact]
    public void moneyFormatsAndParsesWithinTheCap()
    {
        Assert.Equal("1,234,567", Money.format(1_234_567));
        Assert.Equal("50K", Money.formatUnit(50_000));
        // parse keeps only the digits, so "1.2a03 ₫" becomes 1203; a number past the cap gives the
        // cap of 20,000, and empty text gives 0.
        Assert.Equal(1203, Money.parse("1.2a03 ₫", 20_000));
        Assert.Equal(20_000, Money.parse("99999999999999999999", 20_000));
        Assert.Equal(0, Money.parse("", 20_000));
    }

    [Fact]
    public void orderBlockAcrossMidnightReleasesAtItsEnd()
    {
        // 22:00–02:00 wraps midnight and 02:00–03:00 follows on, so at 23:00 the release is 03:00
        // rather than 02:00; at noon nothing blocks and the release is -1.
        var ranges = new List<OrderBlockRange>
        {
            new() { fromMinute = 22 * 60, toMinute = 2 * 60 },
            new() { fromMinute = 2 * 60, toMinute = 3 * 60 },
        };

        Assert.True(OrderBlockTime.isBlocked(ranges, 23 * 60 + 30));
        Assert.True(OrderBlockTime.isBlocked(ranges, 60));
        Assert.False(OrderBlockTime.isBlocked(ranges, 4 * 60));
        Assert.Equal(3 * 60, OrderBlockTime.getReleaseMinute(ranges, 23 * 60));
        Assert.Equal(-1, OrderBlockTime.getReleaseMinute(ranges, 12 * 60));
        Assert.Equal("03:00", ComboText.formatMinute(OrderBlockTime.getReleaseMinute(ranges, 23 * 60)));
    }

    [Fact]
    public void endWarnAndPayMethodsNormalise()
    {
        // null yields the default 10, 5, 1; otherwise duplicates, zero and negatives are dropped
        // and the rest are ordered largest first.
        Assert.Equal(new[] { 10, 5, 1 }, EndWarn.normalize(null));
        Assert.Equal(new[] { 15, 3 }, EndWarn.normalize(new[] { 3, 15, 3, 0, -5 }));

        // An unknown code such as 99 is dropped and 2 maps to Bank; null yields all client
        // options.
        Assert.Equal(new[] { PayMethod.Bank }, PayMethods.normalizeClient(new[] { 2, 99 }, PayMethods.clientOptions));
        Assert.Equal(PayMethods.clientOptions, PayMethods.normalizeClient(null, PayMethods.clientOptions));
    }

    [Fact]
    public void passwordRuleAndHashes()
    {
        // A password needs both letters and digits and no spaces, and four characters are too few;
        // hash gives 64 characters and differs from legacyHash.
        Assert.True(ClientAccountCredential.isValidPassword("abc123"));
        Assert.False(ClientAccountCredential.isValidPassword("abcdef"));
        Assert.False(ClientAccountCredential.isValidPassword("123456"));
        Assert.False(ClientAccountCredential.isValidPassword("ab 1234"));
        Assert.False(ClientAccountCredential.isValidPassword("ab12"));
        Assert.Equal(64, ClientAccountCredential.hash("abc123").Length);
        Assert.NotEqual(ClientAccountCredential.hash("abc123"), ClientAccountCredential.legacyHash("abc123"));
    }
}
