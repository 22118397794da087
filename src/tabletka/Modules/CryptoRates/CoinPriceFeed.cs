using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Services;

namespace tabletka.Modules.CryptoRates;

/// <summary>One coin's price in US dollars, and its change over 24 hours where the answer gives it.</summary>
public sealed record CoinPrice(string CoinId, double PriceUsd, double? Change24hPercent);

/// <summary>
/// Prices from CoinGecko's public "simple/price" endpoint, which needs no key: one request for
/// all coins of the tab, in US dollars with the 24-hour change. Coins are CoinGecko coin ids
/// ("bitcoin", "ethereum").
/// </summary>
public static class CoinPriceFeed
{
    private const string PriceEndpoint = "https://api.coingecko.com/api/v3/simple/price";

    public static async Task<List<CoinPrice>> FetchAsync(IReadOnlyList<string> coinIds, CancellationToken ct = default)
    {
        if (coinIds.Count == 0) return new List<CoinPrice>();

        string url = PriceEndpoint + "?ids=" + Uri.EscapeDataString(string.Join(",", coinIds))
            + "&vs_currencies=usd&include_24hr_change=true";
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.UserAgent.ParseAdd("Tabletka/1.0");
        using HttpResponseMessage response = await HttpCache.FastClient().SendAsync(request, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false), coinIds);
    }

    /// <summary>
    /// The answer is an object keyed by coin id: {"bitcoin":{"usd":67187.3,"usd_24h_change":3.6}}.
    /// Prices come back in the order asked for; a coin the answer lacks or gives no dollar price
    /// for (an unknown id) is left out, and any other answer, such as an error object, gives none.
    /// </summary>
    public static List<CoinPrice> Parse(string json, IEnumerable<string> coinIds)
    {
        var prices = new List<CoinPrice>();
        using JsonDocument doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Object) return prices;

        foreach (string coinId in coinIds)
        {
            if (!doc.RootElement.TryGetProperty(coinId, out JsonElement coin) || coin.ValueKind != JsonValueKind.Object
                || !coin.TryGetProperty("usd", out JsonElement price) || price.ValueKind != JsonValueKind.Number)
            {
                continue;
            }
            double? change = coin.TryGetProperty("usd_24h_change", out JsonElement changeElement) && changeElement.ValueKind == JsonValueKind.Number
                ? changeElement.GetDouble()
                : null;
            prices.Add(new CoinPrice(coinId, price.GetDouble(), change));
        }
        return prices;
    }

    /// <summary>Coin ids as typed in the settings: split at commas, semicolons and spaces, in lower case, each once.</summary>
    public static List<string> ParseCoinList(string text)
    {
        return (text ?? string.Empty)
            .Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(coinId => coinId.Trim().ToLowerInvariant())
            .Distinct()
            .ToList();
    }
}
