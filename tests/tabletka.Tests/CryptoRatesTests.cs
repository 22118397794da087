/*
 * Checks how CoinPriceFeed.Parse turns a price response into CoinPrice values.
 */
using tabletka.Modules.CryptoRates;
using Xunit;

namespace tabletka.Tests;

public class CoinPriceFeedTests
{
    [Fact]
    public void Parse_KeepsAskedOrderAndSkipsCoinsWithoutDollarPrice()
    {
        const string json = """
            {"bitcoin":{"usd":67187.34,"usd_24h_change":-1.25},
             "ethereum":{"usd":3500},
             "solana":{"eur":140}}
            """;

        // Results follow the requested ids, not the JSON order. Solana (only "eur") and the absent
        // id are dropped, and a missing usd_24h_change becomes null.
        var prices = CoinPriceFeed.Parse(json, new[] { "ethereum", "bitcoin", "solana", "no-such-coin" });

        Assert.Equal(new[]
        {
            new CoinPrice("ethereum", 3500, null),
            new CoinPrice("bitcoin", 67187.34, -1.25),
        }, prices);
    }

    /// <summary>
    /// Both an error object and an empty array give an empty result.
    /// </summary>
    [Theory]
    [InlineData("""{"status":{"error_code":429,"error_message":"rate limit"}}""")]
    [InlineData("[]")]
    public void Parse_AnswerWithoutPricesGivesNone(string json)
    {
        Assert.Empty(CoinPriceFeed.Parse(json, new[] { "bitcoin" }));
    }
}
