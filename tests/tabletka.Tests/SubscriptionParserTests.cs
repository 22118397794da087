/*
 * Tests SubscriptionParser along the path a subscription takes. A pasted or deep link is
 * normalized and expanded into candidate download URLs, and the user-info header and expiry are
 * read. The body is parsed as a base64 list, a JSON config or single vless links. A chosen node is
 * then turned into a client config with inbounds, a proxy outbound and ordered routing rules. The
 * two link constants are shared, so the parsers and the config builder see the same node.
 */
using System.Text;
using System.Text.Json.Nodes;
using App.Services;
using Resources;
using tabletka.Models;
using Xunit;

namespace tabletka.Tests;

public class SubscriptionParserTests
{
    /// <summary>
    /// Carries every Reality parameter, an escaped spider path and a URL-encoded name in the
    /// fragment.
    /// </summary>
    private const string RealityLink = "vless://11111111-2222-3333-4444-555555555555@nl.node.example:8443?type=tcp&security=reality&sni=cdn.example&fp=firefox&pbk=PUBKEY123&sid=ab12&flow=xtls-rprx-vision&spx=%2F#NL%20Amsterdam";
    private const string TlsLink = "vless://66666666-7777-8888-9999-000000000000@de.node.example:443?type=ws&security=tls&path=%2Fws#DE";

    [Theory]
    [InlineData("https://add.happ.su/?url=https://sub.example/import/Ab_9?x=1&utm=2", "https://sub.example/import/Ab_9?x=1")]
    [InlineData("happ://import/https://sub.example/import/Ab_9#My VPN", "https://sub.example/import/Ab_9")]
    [InlineData("https://add.happ.su/?url=https%3A%2F%2Fsub.example%2Fimport%2FAb_9", "https://sub.example/import/Ab_9")]
    [InlineData("Your key: https://sub.example/import/Ab_9.", "https://sub.example/import/Ab_9")]
    [InlineData("  vless://u@h.example:443#name  ", "vless://u@h.example:443#name")]
    public void NormalizeLink_UnwrapsDeepLinksAndFindsTheUrl(string input, string expected)
    {
        // A wrapper's url parameter is kept up to its own query, so utm=2 is dropped, and a scheme
        // prefix and #name are cut. Percent-encoding is undone, a URL in prose loses its final
        // period, and a vless link keeps its #name.
        Assert.Equal(expected, SubscriptionParser.NormalizeLink(input));
    }

    [Fact]
    public void BuildCandidateUrls_AddsTheApiEndpointsOfAnImportLinkAtTheRoot()
    {
        // The /import/ link is tried as given first, then three client subscription endpoints at
        // the same host's root, in that order.
        Assert.Equal(
            ["https://sub.example/import/Ab_9", "https://sub.example/api/v1/client/subscribe", "https://sub.example/api/v1/client/subscription", "https://sub.example/api/v1/client/sub"],
            SubscriptionParser.BuildCandidateUrls("https://sub.example/import/Ab_9"));
    }

    [Theory]
    [InlineData("https://store.example/import/ORD_2024-01?ref=tg", "ORD_2024-01")]
    [InlineData("https://sub.example/api/v1/client/subscribe", null)]
    [InlineData(null, null)]
    public void ExtractCapture_TakesTheOrderIdAfterImport(string? input, string? expected)
    {
        // The id is the path segment after /import/, ending at the query. A URL without that
        // segment, or null, gives null.
        Assert.Equal(expected, SubscriptionParser.ExtractCapture(input));
    }

    [Theory]
    [InlineData("up/10/down/20/total/100/expire/1765000000", 1765000000L)]
    [InlineData("up/10/down/20/total/100/expire/1765000000000", 1765000000L)] // milliseconds
    [InlineData("up/10/down/20/total/100/expire/999999999", 0L)]             // below 1e9: none
    public void ParseUserInfo_ReadsTrafficAndAnExpiryThatParseRemainingInfoReadsBack(string header, long expireSeconds)
    {
        // The three counts come back as given. Expiry is text that ParseRemainingInfo accepts, so
        // it is checked by reading it back rather than by its format.
        var (expiry, upload, download, total) = SubscriptionParser.ParseUserInfo(header);

        Assert.Equal((10L, 20L, 100L), (upload, download, total));
        if (expireSeconds == 0)
        {
            Assert.Null(expiry);
            return;
        }

        var info = SubscriptionParser.ParseRemainingInfo(expiry);
        Assert.True(info.HasExpiry);
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(expireSeconds).UtcDateTime.ToLocalTime(), info.ExpiresAtLocal);
    }

    [Theory]
    [InlineData(30.0, null, true, false, 1, 30)]
    [InlineData(-1.0, null, true, true, 0, 0)]     // expired
    [InlineData(null, 5, true, false, 5, 120)]     // day-count fallback
    [InlineData(null, -3, true, true, 0, 0)]
    [InlineData(null, null, false, false, 0, 0)]   // no expiry
    public void ParseRemainingInfo_CountsDaysAndHoursLeft(double? hoursFromNow, int? days, bool hasExpiry, bool expired, int daysLeft, int hoursLeft)
    {
        var iso = hoursFromNow.HasValue ? DateTime.UtcNow.AddHours(hoursFromNow.Value).ToString("o") : null;

        // Thirty hours ahead gives 1 day and 30 hours, so HoursLeft is the total hours, not the
        // rest after whole days. Five days without a date gives 120 hours. Anything in the past is
        // expired, with both counts at 0.
        var info = SubscriptionParser.ParseRemainingInfo(iso, days);

        Assert.Equal((hasExpiry, expired, daysLeft, hoursLeft), (info.HasExpiry, info.IsExpired, info.DaysLeft, info.HoursLeft));
    }

    [Fact]
    public void ParseNodeList_DecodesABase64ListDropsDuplicatesAndPutsRealityFirst()
    {
        // The TLS link leads and the Reality link appears twice, so the two-host result shows both
        // the duplicate drop and the reordering.
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(TlsLink + "\n" + RealityLink + "\n" + RealityLink + "\n"));

        var nodes = SubscriptionParser.ParseNodeList(payload);

        Assert.Equal(["nl.node.example", "de.node.example"], nodes.Select(n => n.Host));
    }

    [Fact]
    public void ParseNodeList_ReadsVlessOutboundsOfAJsonConfigWithTheLinkParsersId()
    {
        // The freedom outbound is skipped, and the remarks become the node name.
        const string json = """
            [{"remarks":"JSON NL","outbounds":[
              {"protocol":"freedom"},
              {"protocol":"vless","settings":{"vnext":[{"address":"nl.node.example","port":8443,
                "users":[{"id":"11111111-2222-3333-4444-555555555555","flow":"xtls-rprx-vision"}]}]},
               "streamSettings":{"network":"tcp","security":"reality",
                "realitySettings":{"serverName":"cdn.example","fingerprint":"firefox","publicKey":"PUBKEY123","shortId":"ab12"}}}]}]
            """;

        var node = Assert.Single(SubscriptionParser.ParseNodeList(json));

        Assert.Equal(("JSON NL", 8443, "reality", "cdn.example", "xtls-rprx-vision"), (node.Name, node.Port, node.Security, node.Sni, node.Flow));
        // The same server gets the same Id whether it arrives as a link or as JSON.
        Assert.Equal(SubscriptionParser.ParseVlessLink(RealityLink)!.Id, node.Id);
    }

    [Fact]
    public void ParseVlessLink_ReadsARealityLink()
    {
        var node = SubscriptionParser.ParseVlessLink(RealityLink)!;

        Assert.Equal(("nl.node.example", 8443, "11111111-2222-3333-4444-555555555555", "NL Amsterdam"), (node.Host, node.Port, node.Uuid, node.Name));
        Assert.Equal(("reality", "tcp", "cdn.example", "firefox"), (node.Security, node.Network, node.Sni, node.Fingerprint));
        Assert.Equal(("PUBKEY123", "ab12", "/", "xtls-rprx-vision"), (node.PublicKey, node.ShortId, node.SpiderX, node.Flow));
        Assert.Matches("^[0-9a-f]{16}$", node.Id);
    }

    [Theory]
    [InlineData("vless://@nl.node.example:443")]
    [InlineData("vless://11111111-2222-3333-4444-555555555555@")]
    [InlineData("vmess://eyJhZGQiOiJoIn0=")]
    public void ParseVlessLink_RejectsABrokenLink(string raw)
    {
        // A missing user id, a missing host, or a scheme other than vless each gives null rather
        // than an exception.
        Assert.Null(SubscriptionParser.ParseVlessLink(raw));
    }

    [Theory]
    [InlineData(VpnRoutingMode.SmartRuDirect, false)]
    [InlineData(VpnRoutingMode.FullVpn, false)]
    [InlineData(VpnRoutingMode.SmartRuDirect, true)]
    public void BuildConfigJson_ListensOnTheChosenPortsAndRoutesByMode(VpnRoutingMode mode, bool allowLan)
    {
        var node = SubscriptionParser.ParseVlessLink(RealityLink)!;

        var config = JsonNode.Parse(SubscriptionParser.BuildConfigJson(node, mode, 20808, 20809, allowLan, false))!;

        var inbounds = config["inbounds"]!.AsArray();
        // Ports 20808 and 20809 become a mixed and an http inbound. They listen on the address
        // UiStrings.gbd returns when LAN access is on, and on loopback otherwise.
        var listen = allowLan ? UiStrings.gbd() : "127.0.0.1";
        Assert.Equal([(20808, listen, "mixed"), (20809, listen, "http")],
            inbounds.Select(i => ((int)i!["port"]!, (string)i["listen"]!, (string)i["protocol"]!)));
        var rules = config["routing"]!["rules"]!.AsArray();
        // The last rule is the catch-all that sends all TCP and UDP traffic to the proxy.
        Assert.Equal("tcp,udp", (string)rules[^1]!["network"]!);
        Assert.Equal("proxy", (string)rules[^1]!["outboundTag"]!);
        // Only SmartRuDirect adds a rule whose domain list holds the entry UiStrings.gne returns.
        var hasBypassRule = rules.Any(r => r!["domain"]?.AsArray().Any(d => (string)d! == UiStrings.gne()) == true);
        Assert.Equal(mode == VpnRoutingMode.SmartRuDirect, hasBypassRule);
    }

    [Fact]
    public void BuildConfigJson_PutsBlockBeforeProxyBeforeDirectAndKeepsTheRealityUser()
    {
        var node = SubscriptionParser.ParseVlessLink(RealityLink)!;

        // The extra lists are direct entries (a domain and a CIDR), proxied domains and blocked
        // domains. The mixed-case proxied domain comes out lower-cased.
        var config = JsonNode.Parse(SubscriptionParser.BuildConfigJson(node, VpnRoutingMode.FullVpn, 20808, 20809, false, true,
            ["my.example", "10.1.0.0/16"], ["Proxy.Example"], ["ads.example"], false))!;

        // Rule 0 is skipped, and a domain rule and an IP rule are told apart by which array they
        // carry.
        var rules = config["routing"]!["rules"]!.AsArray().Skip(1).Take(4)
            .Select(r => (string)r!["outboundTag"]! + ":" + string.Join(",", (r["domain"] ?? r["ip"])!.AsArray().Select(v => (string)v!)));
        // Rules match in order, so block wins over proxy and both win over direct. The user's
        // direct domain joins the built-in direct domains, while the CIDR gets its own IP rule.
        Assert.Equal(
        [
            "block:domain:ads.example",
            "proxy:domain:proxy.example",
            "direct:geosite:category-ru,domain:ru,domain:xn--p1ai,domain:my.example",
            "direct:10.1.0.0/16",
        ], rules);
        // The proxy outbound comes first and keeps the link's flow and Reality public key.
        var proxy = config["outbounds"]![0]!;
        Assert.Equal("xtls-rprx-vision", (string)proxy["settings"]!["vnext"]![0]!["users"]![0]!["flow"]!);
        Assert.Equal("PUBKEY123", (string)proxy["streamSettings"]!["realitySettings"]!["publicKey"]!);
    }
}
