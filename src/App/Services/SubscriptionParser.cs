/*
 * Turns pasted subscription links and fetched subscription payloads into VLESS node entries, and
 * builds an indented JSON proxy configuration for one chosen node. NormalizeLink and
 * BuildCandidateUrls prepare the addresses to fetch, while ParseUserInfo, DecodeBase64Prefixed,
 * ParseDayCount and ParseRemainingInfo read quota and expiry data. ParseNodeList tries a payload
 * as plain text and as compact base64, taking share links first and JSON configs second, then
 * sorts the nodes. ClassifyEntries and ExtractHosts normalize user domain and IP lists through
 * SplitConfigLines and SanitizeListValue, and BuildConfigJson turns those lists into routing
 * rules. The class is static and its only state is its read-only prefix arrays.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using tabletka.Models;

namespace App.Services;

public static class SubscriptionParser
{
    /// <summary>
    /// Deep-link prefixes that NormalizeLink checks in this order, and only the first match is
    /// used. Each longer "?url=" form must stay ahead of the shorter prefix it begins with;
    /// otherwise the shorter one would match first and leave "?url=" at the front of the result.
    /// </summary>
    private static readonly string[] SubscriptionDeepLinkPrefixes =
    [
        "happ://import/",
        "happ:///import/",
        "happ://crypt4/",
        "happ://crypt5/",
        "https://add.happ.su/?url=",
        "https://add.happ.su/",
        "http://add.happ.su/?url="
    ];

    /// <summary>
    /// Token separators used by SplitConfigLines: commas, semicolons, tabs, spaces and line breaks
    /// all count, so "a.com, b.com;c.com" yields three tokens.
    /// </summary>
    private static readonly char[] ShareLinkSeparators = [',', ';', '\r', '\n', '\t', ' '];

    /// <summary>
    /// Prefixes that ClassifyEntries strips from a token before it decides where the token goes.
    /// The three Resources.UiStrings entries have their own branch there, while "domain:" and
    /// "full:" are set aside and put back after the value is sanitized.
    /// </summary>
    private static readonly string[] ExplicitPrefixes =
    [
        "domain:",
        "full:",
        Resources.UiStrings.gkx(),
        Resources.UiStrings.gky(),
        Resources.UiStrings.gkz()
    ];

    public static string NormalizeLink(string rawInput)
    {
        if (string.IsNullOrWhiteSpace(rawInput))
            return string.Empty;

        var normalized = rawInput.Trim();
        foreach (var prefix in SubscriptionDeepLinkPrefixes)
        {
            if (!normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                continue;

            // The rest after the prefix becomes the candidate. For "?url=" forms, everything from
            // the first '&' belongs to the wrapper's own query and is cut, so
            // "...?url=https%3A%2F%2Fh%2Fs&x=1" keeps "https%3A%2F%2Fh%2Fs".
            var extracted = normalized[prefix.Length..].Trim();
            if (prefix.EndsWith("url=", StringComparison.OrdinalIgnoreCase))
            {
                var ampIndex = extracted.IndexOf('&');
                if (ampIndex >= 0)
                    extracted = extracted[..ampIndex];
            }

            // A wrapped URL arrives percent-encoded. Decoding happens only when it starts with an
            // encoded slash or an encoded scheme; a decoding failure keeps the encoded text.
            if (extracted.StartsWith("%2F%2F", StringComparison.OrdinalIgnoreCase) ||
                extracted.StartsWith("%2F", StringComparison.OrdinalIgnoreCase) ||
                Regex.IsMatch(extracted, "^https?%3A", RegexOptions.IgnoreCase))
            {
                try
                {
                    extracted = Uri.UnescapeDataString(extracted);
                }
                catch
                {
                }
            }

            // Fragments are stripped only when the unwrapped value is an http address; other
            // payloads, such as an import code, keep any '#'.
            if (extracted.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                var fragmentIndex = extracted.IndexOf('#');
                if (fragmentIndex >= 0)
                    extracted = extracted[..fragmentIndex].Trim();
            }

            // Only one prefix is ever unwrapped. Without the break, a later, shorter prefix could
            // match again on text that was already unwrapped.
            normalized = extracted;
            break;
        }

        if (!normalized.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !normalized.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
            !normalized.Contains("vless://", StringComparison.OrdinalIgnoreCase))
        {
            var urlMatch = Regex.Match(normalized, "https?://[^\\s\"'<>)]+", RegexOptions.IgnoreCase);
            if (urlMatch.Success)
                return urlMatch.Value.TrimEnd('.', ',', ';', ')');
        }

        // Repeats the fragment stripping for input that was already a plain URL and so never
        // entered the prefix loop.
        if (normalized.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            var fragmentIndex = normalized.IndexOf('#');
            if (fragmentIndex >= 0)
                normalized = normalized[..fragmentIndex].Trim();
        }

        return normalized;
    }

    /// <summary>
    /// Returns the path segment after "/import/", limited to letters, digits, '_' and '-'. For
    /// "x/import/Ab_9?z" this is "Ab_9". Returns null when the input is blank or has no such
    /// segment.
    /// </summary>
    public static string? ExtractCapture(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;

        var match = Regex.Match(url, "/import/([A-Za-z0-9_-]+)");
        if (!match.Success)
            return null;

        return match.Groups[1].Value;
    }

    /// <summary>
    /// Returns only the expiry part of ParseUserInfo; the traffic numbers are discarded.
    /// </summary>
    public static string? GetExpiryText(string? userInfo)
    {
        var (expiryText, _, _, _) = ParseUserInfo(userInfo);
        return expiryText;
    }

    /// <summary>
    /// Reads the up, down, total and expire numbers from a slash-delimited user-info string. A
    /// missing or unparseable number counts as 0, and null or blank input gives zeros with no
    /// expiry text.
    /// </summary>
    public static (string? ExpiryText, long Upload, long Download, long Total) ParseUserInfo(string? userInfo)
    {
        if (string.IsNullOrWhiteSpace(userInfo))
            return (null, 0, 0, 0);

        var upload = ReadNumber("up");
        var download = ReadNumber("down");
        var total = ReadNumber("total");
        var expireRaw = ReadNumber("expire");
        string? expiryText = null;

        // Values below 1e9 seconds are treated as no expiry. Values above 99,999,999,999 are taken
        // as milliseconds: 1700000000000 becomes 1700000000 seconds. The time is written as a UTC
        // round-trip ISO timestamp, which VpnManager stores as ExpiresIso and ParseRemainingInfo
        // reads back; an out-of-range value leaves it null.
        if (expireRaw >= 1_000_000_000L)
        {
            var seconds = expireRaw > 99_999_999_999L ? expireRaw / 1000L : expireRaw;
            try
            {
                expiryText = DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime.ToString("o");
            }
            catch
            {
            }
        }

        return (expiryText, upload, download, total);

        // Matches the key, a slash, and digits that end at a slash or at the end of the string. In
        // "up/120/down/300", up reads 120 and down reads 300. Digits too large for a long fail
        // TryParse and give 0.
        long ReadNumber(string key)
        {
            var match = Regex.Match(userInfo!, @"/?" + key + @"/(\d+)(?:/|$)", RegexOptions.IgnoreCase);
            if (!match.Success || !long.TryParse(match.Groups[1].Value, out var value))
                return 0;

            return value;
        }
    }

    /// <summary>
    /// A title without a "base64:" prefix is returned trimmed. A prefixed title is decoded from
    /// URL-safe base64 into UTF-8 text, and invalid base64 gives null.
    /// </summary>
    public static string? DecodeBase64Prefixed(string? title)
    {
        if (string.IsNullOrWhiteSpace(title))
            return null;

        var trimmed = title.Trim();
        if (!trimmed.StartsWith("base64:", StringComparison.OrdinalIgnoreCase))
            return trimmed;

        // Skips the seven characters of "base64:" and maps URL-safe '-' and '_' to '+' and '/'.
        // Padding follows the length remainder: a 6-character body gets "==" to reach 8. A
        // remainder of 1 gets no padding, so FromBase64String throws and the method returns null.
        var b64 = trimmed[7..].Trim().Replace('-', '+').Replace('_', '/');
        var pad = b64.Length % 4;
        if (pad == 2)
            b64 += "==";
        else if (pad == 3)
            b64 += "=";

        try
        {
            var utf8Bytes = Convert.FromBase64String(b64);
            return Encoding.UTF8.GetString(utf8Bytes).Trim();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Finds a 1–5 digit number followed by a Russian or English day word, such as "30 days" or
    /// "7д". The number must not follow another digit, and the day word must not be followed by a
    /// letter. Results above 36500 days, and titles with no match, give null.
    /// </summary>
    public static int? ParseDayCount(string? title)
    {
        if (string.IsNullOrWhiteSpace(title))
            return null;

        var match = Regex.Match(title, @"(?:^|[^\d])(\d{1,5})\s*(?:д(?:ней)?|days?)(?:$|[^\p{L}])", RegexOptions.IgnoreCase);
        if (match.Success &&
            int.TryParse(match.Groups[1].Value, out var days) &&
            days is >= 0 and <= 36500)
        {
            return days;
        }

        return null;
    }

    /// <summary>
    /// Returns true when the title, after base64 decoding where that succeeds, contains an English
    /// or Russian phrase saying the subscription is absent or not connected. Null or blank input
    /// gives false.
    /// </summary>
    public static bool IsVpnSubscription(string? title)
    {
        if (string.IsNullOrWhiteSpace(title))
            return false;

        // If a plain title happens to decode as base64 text, only the decoded form is searched.
        // The raw title is searched only when TryDecodeBase64Payload returns null.
        var normalized = TryDecodeBase64Payload(title) ?? title;
        return normalized.Contains("unsubscribed", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("not subscribed", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("не подключено", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("нет подключ", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("отсутству", StringComparison.OrdinalIgnoreCase);
    }

    public static List<string> BuildCandidateUrls(string url)
    {
        var result = new List<string>();
        if (string.IsNullOrWhiteSpace(url))
            return result;

        var normalized = url.Trim();
        result.Add(normalized);
        if (!Uri.TryCreate(normalized, UriKind.Absolute, out var absolute))
            return result;

        var path = absolute.AbsolutePath;
        // Query includes its leading '?' or is empty, so it can be appended directly to each
        // endpoint path.
        var query = absolute.Query ?? string.Empty;
        var origin = absolute.Scheme + Uri.SchemeDelimiter + absolute.Authority;
        var importIndex = path.IndexOf("/import/", StringComparison.OrdinalIgnoreCase);
        if (importIndex < 0)
            return result;

        // The base path is everything before "/import/" without a trailing slash. For "/import/AB"
        // it is empty, so the candidates sit at the origin root.
        var basePath = path[..importIndex].TrimEnd('/');
        TryAddCandidate(origin + basePath + "/api/v1/client/subscribe" + query);
        TryAddCandidate(origin + basePath + "/api/v1/client/subscription" + query);
        TryAddCandidate(origin + basePath + "/api/v1/client/sub" + query);

        if (!string.IsNullOrEmpty(query))
        {
            TryAddCandidate(origin + basePath + Resources.UiStrings.gjw());
            TryAddCandidate(origin + basePath + "/api/v1/client/subscribe");
            TryAddCandidate(origin + basePath + "/api/v1/client/subscription");
        }

        return result;

        void TryAddCandidate(string candidate)
        {
            // Candidates are compared without regard to case. A candidate that only differs in
            // case from one already listed, including the original input, is not added twice.
            if (!result.Contains(candidate, StringComparer.OrdinalIgnoreCase))
                result.Add(candidate);
        }
    }

    /// <summary>
    /// Turns an ISO expiry timestamp, or failing that a day count, into a VpnRemainingInfo. The
    /// timestamp wins whenever it parses. With neither input available, the first flag is false and
    /// every count is zero.
    /// </summary>
    public static VpnRemainingInfo ParseRemainingInfo(string? expiresAtIso, int? expireDays = null)
    {
        if (!string.IsNullOrWhiteSpace(expiresAtIso) &&
            DateTime.TryParse(expiresAtIso, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
        {
            // RoundtripKind keeps a "Z" timestamp as UTC. Any other kind is converted with
            // ToUniversalTime, which treats local and unspecified values as local time.
            var utc = parsed.Kind == DateTimeKind.Utc ? parsed : parsed.ToUniversalTime();
            var localExpire = utc.ToLocalTime();
            var remaining = utc - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero)
                return new VpnRemainingInfo(true, true, 0, 0, localExpire);

            // Hours round up and days round down. With 47.2 hours left this gives 48 hours and 1
            // day; with 23.6 hours it gives 24 hours, and the next check raises days from 0 to 1.
            // With 10 hours it stays at 0 days and 10 hours.
            var totalHours = (int)Math.Ceiling(remaining.TotalHours);
            var days = (int)Math.Floor(remaining.TotalDays);
            if (days == 0 && remaining.TotalHours >= 23.5)
                days = 1;
            return new VpnRemainingInfo(true, false, days, totalHours, localExpire);
        }

        if (expireDays.HasValue)
        {
            // Negative day counts clamp to 0 and count as expired. Hours are simply days × 24, and
            // no expiry time is known in this case.
            var days = Math.Max(0, expireDays.Value);
            return new VpnRemainingInfo(true, days == 0, days, days * 24, null);
        }

        return new VpnRemainingInfo(false, false, 0, 0, null);
    }

    /// <summary>
    /// Removes three markers from Resources.UiStrings, then decodes the rest as URL-safe base64
    /// UTF-8 text. It returns null for blank input, for fewer than 12 remaining characters, for
    /// invalid base64, and for decoded text that is empty or contains a NUL character.
    /// </summary>
    public static string? TryDecodeBase64Payload(string? title)
    {
        if (string.IsNullOrWhiteSpace(title))
            return null;

        var cleaned = title
            .Replace(Resources.UiStrings.gjx(), string.Empty)
            .Replace(Resources.UiStrings.gcr(), string.Empty)
            .Replace(Resources.UiStrings.fxg(), string.Empty)
            .Trim();
        // The 12-character floor keeps short ordinary words from being read as encoded text, since
        // a word such as "abcd" is already valid base64.
        if (cleaned.Length < 12)
            return null;

        var b64 = cleaned.Replace('-', '+').Replace('_', '/');
        var pad = b64.Length % 4;
        if (pad == 2) b64 += "==";
        else if (pad == 3) b64 += "=";

        try
        {
            var decoded = Convert.FromBase64String(b64);
            var result = Encoding.UTF8.GetString(decoded);
            if (result.Length > 0 && !result.Contains('\0'))
                return result;
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Tries the trimmed payload first, then its base64-decoded form when that decodes to text
    /// containing a vless link. For each variant it first collects vless share links, and only if
    /// none of them parse does it read JSON from a variant that starts with '{' or '['. The first
    /// variant that yields any node is returned, sorted by SortNodes; otherwise the result is
    /// empty.
    /// </summary>
    public static List<VpnNodeEntry> ParseNodeList(string payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
            return [];

        // A leading byte-order mark is not treated as whitespace by Trim, so it is removed
        // separately. Without this, the '{' check and the base64 decoding would see it as the
        // first character.
        var cleaned = payload.Trim().TrimStart('\uFEFF');
        if (cleaned.Length == 0)
            return [];

        var variants = new List<string> { cleaned };
        var decodedCompact = TryDecodeCompactBase64Utf8(cleaned);
        if (!string.IsNullOrWhiteSpace(decodedCompact))
            variants.Add(decodedCompact);

        foreach (var variant in variants)
        {
            // Duplicates are links with the same host, port, uuid, public key and short id,
            // compared without regard to case. They collapse to the first occurrence, so links
            // that differ only in network or name keep just one entry.
            var directNodes = ParseDirectShareLinks(variant)
                .Select(ParseVlessLink)
                .Where(n => n != null)
                .Cast<VpnNodeEntry>()
                .GroupBy(n => $"{n.Host}:{n.Port}:{n.Uuid}:{n.PublicKey}:{n.ShortId}", StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();

            if (directNodes.Count > 0)
                return SortNodes(directNodes);

            if (variant.StartsWith("{", StringComparison.Ordinal) || variant.StartsWith("[", StringComparison.Ordinal))
            {
                var fromJson = ParseNodesFromPayloadJson(variant);
                if (fromJson.Count > 0)
                    return SortNodes(fromJson);
            }
        }

        return [];
    }

    public static VpnNodeEntry? ParseVlessLink(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        var trimmed = raw.Trim();
        if (!trimmed.StartsWith("vless://", StringComparison.OrdinalIgnoreCase))
            return null;

        try
        {
            var content = trimmed[8..];
            var hashIndex = content.IndexOf('#');
            var fragment = hashIndex >= 0 ? content[(hashIndex + 1)..] : string.Empty;
            var beforeHash = hashIndex >= 0 ? content[..hashIndex] : content;
            var queryIndex = beforeHash.IndexOf('?');
            var authority = queryIndex >= 0 ? beforeHash[..queryIndex] : beforeHash;
            var query = queryIndex >= 0 ? beforeHash[(queryIndex + 1)..] : string.Empty;
            // A trailing slash before the query, as in "h:443/?type=ws", is dropped so that the
            // port text parses.
            var serverSection = authority.Trim().TrimEnd('/');

            // The last '@' separates the user part from the server. An '@' at the very start or
            // end means an empty uuid or an empty server, and the link is rejected. For
            // "id@h:443", the uuid is "id" and the server is "h:443".
            var atIndex = serverSection.LastIndexOf('@');
            if (atIndex <= 0 || atIndex >= serverSection.Length - 1)
                return null;

            var uuid = DecodeShareValue(serverSection[..atIndex]).Trim();
            var (host, port) = ParseHostAndPortFromNodeServer(serverSection[(atIndex + 1)..].Trim());
            if (string.IsNullOrEmpty(uuid) || string.IsNullOrEmpty(host))
                return null;
            var queryMap = ParseQueryParameters(query);
            var security = GetQueryValue("security").ToLowerInvariant();
            if (string.IsNullOrEmpty(security))
                security = "none";
            // "type" is checked before "network", and the first key with a non-blank value wins.
            // Values are lowercased so that later comparisons and BuildConfigJson match them.
            var network = GetQueryValue("type", "network").ToLowerInvariant();
            if (string.IsNullOrEmpty(network))
                network = "tcp";
            var flow = GetQueryValue("flow");
            var sni = GetQueryValue("sni", "serverName");
            var fingerprint = GetQueryValue("fp", "fingerprint");
            if (string.IsNullOrEmpty(fingerprint))
                fingerprint = "chrome";
            var publicKey = GetQueryValue("pbk", "publicKey");
            var shortId = GetQueryValue("sid", "shortId");
            var spiderX = GetQueryValue("spx", "spiderX");
            var headerType = GetQueryValue("headerType");
            if (string.IsNullOrEmpty(headerType))
                headerType = "none";
            var alpn = GetQueryValue("alpn");
            var path = GetQueryValue("path");
            var hostHeader = GetQueryValue("host");
            var serviceName = GetQueryValue("serviceName");
            var name = DecodeShareValue(fragment).Trim();
            var displayName = string.IsNullOrWhiteSpace(name) ? "VLESS Node " + host : name;

            // The Id is the first 8 SHA-256 bytes of host, port, uuid, public key, short id and
            // network. The same server therefore gets the same Id on every refresh, whatever its
            // name. Unlike the dedup key, this key includes the network.
            var stableKey = $"{host}:{port}:{uuid}:{publicKey}:{shortId}:{network}";
            var id = ComputeStableHash(stableKey);

            return new VpnNodeEntry
            {
                Id = id,
                RawUri = trimmed,
                Name = displayName,
                Host = host,
                Port = port,
                Uuid = uuid,
                Flow = flow,
                Security = security,
                Sni = sni,
                Fingerprint = fingerprint,
                PublicKey = publicKey,
                ShortId = shortId,
                SpiderX = spiderX,
                Network = network,
                HeaderType = headerType,
                Alpn = alpn,
                Path = path,
                HostHeader = hostHeader,
                ServiceName = serviceName
            };

            // Takes the first key that has a non-blank value and trims it. Keys are lowercased to
            // match how ParseQueryParameters stores them.
            string GetQueryValue(params string[] keys)
            {
                foreach (var key in keys)
                {
                    if (queryMap.TryGetValue(key.ToLowerInvariant(), out var value) && !string.IsNullOrWhiteSpace(value))
                        return value.Trim();
                }

                return string.Empty;
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Splits text into tokens. Blank lines and lines that start with '#' are skipped, a marker
    /// from Resources.UiStrings cuts off the rest of a line, and each remaining line is split on
    /// ShareLinkSeparators. "a.com b.com\n# x\nc.com;d.com" gives four tokens.
    /// </summary>
    public static List<string> SplitConfigLines(string raw)
    {
        var result = new List<string>();
        if (string.IsNullOrWhiteSpace(raw))
            return result;

        foreach (var rawLine in raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
                continue;

            var commentIndex = line.IndexOf(Resources.UiStrings.gkw(), StringComparison.Ordinal);
            if (commentIndex >= 0)
                line = line[..commentIndex].Trim();

            foreach (var token in line.Split(ShareLinkSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (!string.IsNullOrWhiteSpace(token))
                    result.Add(token);
            }
        }

        return result;
    }

    /// <summary>
    /// Sorts user entries into domain and IP lists for routing rules, dropping duplicates without
    /// regard to case and keeping first-seen order. Entries with the three Resources.UiStrings
    /// prefixes keep their prefix, and "geoip:" entries go to the IP list. All other entries are
    /// sanitized: IPs and CIDRs go to the IP list, and the rest get "domain:" or their explicit
    /// "full:" prefix. With includeExtras false, "geoip:" entries and the third Resources prefix
    /// are dropped.
    /// </summary>
    public static (List<string> Domains, List<string> Ips) ClassifyEntries(IEnumerable<string>? rawItems, bool includeExtras = true)
    {
        var outDomains = new List<string>();
        var outIps = new List<string>();
        if (rawItems == null)
            return (outDomains, outIps);

        var dedupDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var dedupIps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in rawItems)
        {
            if (string.IsNullOrWhiteSpace(item))
                continue;

            foreach (var token in SplitConfigLines(item))
            {
                // Strips quotes and trailing commas or semicolons, so a JSON-style token such as
                // "\"a.com\"," becomes a.com.
                var raw = token.Trim().Trim('"', '\'', '`', ',', ';');
                if (string.IsNullOrWhiteSpace(raw) || raw.StartsWith('#'))
                    continue;

                string? prefix = null;
                var value = raw;

                foreach (var p in ExplicitPrefixes)
                {
                    if (!raw.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // The matched prefix is lowercased, so the comparisons below and the output
                    // use lowercase whatever the input case.
                    prefix = p.ToLowerInvariant();
                    value = raw[p.Length..].Trim();
                    break;
                }

                if (prefix == Resources.UiStrings.gkx() || prefix == Resources.UiStrings.gky() || prefix == Resources.UiStrings.gkz())
                {
                    if (string.IsNullOrWhiteSpace(value))
                        continue;
                    if (prefix == Resources.UiStrings.gkz() && !includeExtras)
                        continue;

                    // The value is lowercased for every prefix except the second
                    // Resources.UiStrings one, which is kept exactly as written.
                    var normalized = prefix + (prefix == Resources.UiStrings.gky() ? value : value.ToLowerInvariant());
                    if (dedupDomains.Add(normalized))
                        outDomains.Add(normalized);
                    continue;
                }

                if (raw.StartsWith("geoip:", StringComparison.OrdinalIgnoreCase))
                {
                    if (!includeExtras)
                        continue;
                    // " GeoIP: RU " becomes "geoip:ru". The length check skips a bare "geoip:"
                    // with nothing after it.
                    var geoip = "geoip:" + raw[6..].Trim().ToLowerInvariant();
                    if (geoip.Length > 6 && dedupIps.Add(geoip))
                        outIps.Add(geoip);
                    continue;
                }

                var normalizedListValue = SanitizeListValue(value);
                if (string.IsNullOrWhiteSpace(normalizedListValue))
                    continue;

                if (IsIpLikeOrCidr(normalizedListValue))
                {
                    if (dedupIps.Add(normalizedListValue))
                        outIps.Add(normalizedListValue);
                }
                else
                {
                    var domain = (prefix ?? "domain:") + normalizedListValue;
                    if (dedupDomains.Add(domain))
                        outDomains.Add(domain);
                }
            }
        }

        return (outDomains, outIps);
    }

    /// <summary>
    /// Collects bare host names from the same kind of input that ClassifyEntries takes. Entries
    /// with the three Resources.UiStrings prefixes or "geoip:" are skipped, "domain:" and "full:"
    /// are stripped, IPs and CIDRs are dropped, and duplicates are removed without regard to case.
    /// </summary>
    public static List<string> ExtractHosts(IEnumerable<string>? rawItems)
    {
        var result = new List<string>();
        if (rawItems == null)
            return result;

        var dedup = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in rawItems)
        {
            if (string.IsNullOrWhiteSpace(item))
                continue;

            foreach (var token in SplitConfigLines(item))
            {
                var value = token.Trim().Trim('"', '\'', '`', ',', ';');
                if (string.IsNullOrWhiteSpace(value) ||
                    value.StartsWith('#') ||
                    value.StartsWith(Resources.UiStrings.gkx(), StringComparison.OrdinalIgnoreCase) ||
                    value.StartsWith(Resources.UiStrings.gky(), StringComparison.OrdinalIgnoreCase) ||
                    value.StartsWith(Resources.UiStrings.gkz(), StringComparison.OrdinalIgnoreCase) ||
                    value.StartsWith("geoip:", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (value.StartsWith("domain:", StringComparison.OrdinalIgnoreCase))
                    value = value[7..].Trim();
                else if (value.StartsWith("full:", StringComparison.OrdinalIgnoreCase))
                    value = value[5..].Trim();

                var host = SanitizeListValue(value);
                if (!string.IsNullOrWhiteSpace(host) && !IsIpLikeOrCidr(host) && dedup.Add(host))
                    result.Add(host);
            }
        }

        return result;
    }

    private static string SanitizeListValue(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var result = value.Trim();
        var schemeIndex = result.IndexOf("://", StringComparison.Ordinal);
        var hasScheme = schemeIndex >= 0;
        if (hasScheme)
            result = result[(schemeIndex + 3)..];

        if (!hasScheme && IsIpLikeOrCidr(result))
            return result.ToLowerInvariant();

        var cutIndex = result.IndexOfAny(new[] { '/', '?', '#' });
        if (cutIndex >= 0)
            result = result[..cutIndex];

        var atIndex = result.LastIndexOf('@');
        if (atIndex >= 0)
            result = result[(atIndex + 1)..];

        if (result.StartsWith('['))
        {
            var end = result.IndexOf(']');
            if (end > 0)
                result = result.Substring(1, end - 1);
        }
        else if (result.Count(c => c == ':') == 1)
        {
            // Exactly one colon means "host:port", so the port is dropped. A bare IPv6 address has
            // several colons and is left whole.
            result = result[..result.IndexOf(':')];
        }

        result = result.Trim().Trim('.');
        // While the text starts with the marker from Resources.UiStrings, each pass removes its
        // first two characters and any dots that follow.
        while (result.StartsWith(Resources.UiStrings.gld(), StringComparison.Ordinal))
            result = result[2..].TrimStart('.');

        if (result.Length == 0 || result.Any(char.IsWhiteSpace))
            return string.Empty;

        try
        {
            // Non-ASCII names are converted to their ASCII form through IdnMapping. If GetAscii
            // throws on an invalid label, the Unicode form is kept.
            if (result.Any(c => c > 127) && !result.Contains('/'))
                result = new System.Globalization.IdnMapping().GetAscii(result);
        }
        catch
        {
        }

        return result.ToLowerInvariant();
    }

    private static bool IsIpLikeOrCidr(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        var slashIndex = value.IndexOf('/');
        if (slashIndex > 0)
        {
            var address = value[..slashIndex];
            var prefixText = value[(slashIndex + 1)..];
            if (IPAddress.TryParse(address, out var ip) && int.TryParse(prefixText, out var prefixLength) && prefixLength >= 0)
                return prefixLength <= (ip.AddressFamily == AddressFamily.InterNetworkV6 ? 128 : 32);

            return false;
        }

        return IPAddress.TryParse(value, out _);
    }

    /// <summary>
    /// Builds an indented JSON proxy configuration. It has a mixed inbound and an HTTP inbound on
    /// the given ports, a VLESS "proxy" outbound for the node, a "direct" freedom outbound and a
    /// "block" blackhole outbound. Routing rules are emitted in this order: the fixed direct IP
    /// rule, custom block, custom proxy, custom direct with preset domains, the optional protocol
    /// rule, SmartRuDirect bypass rules, and finally a catch-all proxy rule for TCP and UDP.
    /// </summary>
    public static string BuildConfigJson(
        VpnNodeEntry node,
        VpnRoutingMode routingMode,
        int socksPort,
        int httpPort,
        bool allowLan,
        bool includeExtras,
        IEnumerable<string>? customDirectDomains = null,
        IEnumerable<string>? customProxyDomains = null,
        IEnumerable<string>? customBlockDomains = null,
        bool directByProtocol = true)
    {
        // With allowLan, the inbounds listen on the address from Resources.UiStrings; otherwise
        // they listen on loopback only.
        var listenAddress = allowLan ? Resources.UiStrings.gbd() : "127.0.0.1";

        var network = (node.Network ?? "tcp").ToLowerInvariant();
        // Maps transport aliases to one key: "raw" becomes tcp, "websocket" becomes ws and
        // "splithttp" becomes xhttp. Unknown values such as "kcp" fall back to tcp.
        var networkKey = network switch
        {
            "tcp" or "raw" => "tcp",
            "ws" or "websocket" => "ws",
            "grpc" => "grpc",
            "xhttp" or "splithttp" => "xhttp",
            "httpupgrade" => "httpupgrade",
            _ => "tcp"
        };

        var user = new JsonObject
        {
            ["id"] = node.Uuid,
            ["encryption"] = "none",
            ["level"] = 8
        };

        // The flow is written only for tcp transport under reality or tls security. A ws link that
        // carries a flow gets no flow field.
        if (!string.IsNullOrWhiteSpace(node.Flow) &&
            networkKey == "tcp" &&
            (string.Equals(node.Security, "reality", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(node.Security, "tls", StringComparison.OrdinalIgnoreCase)))
        {
            user["flow"] = node.Flow;
        }

        // When the node has no SNI, the node host is used as the server name.
        var sni = string.IsNullOrWhiteSpace(node.Sni) ? node.Host : node.Sni;

        // Security is written as stored. Only "reality" and "tls" get their own settings block
        // below; any other value has none.
        var streamSettings = new JsonObject
        {
            ["network"] = networkKey,
            ["security"] = node.Security
        };

        if (string.Equals(node.Security, "reality", StringComparison.OrdinalIgnoreCase))
        {
            streamSettings["realitySettings"] = new JsonObject
            {
                ["show"] = false,
                ["fingerprint"] = string.IsNullOrWhiteSpace(node.Fingerprint) ? "chrome" : node.Fingerprint,
                ["serverName"] = sni,
                ["publicKey"] = node.PublicKey,
                ["shortId"] = node.ShortId,
                ["spiderX"] = node.SpiderX ?? string.Empty
            };
        }
        else if (string.Equals(node.Security, "tls", StringComparison.OrdinalIgnoreCase))
        {
            var tlsSettings = new JsonObject
            {
                ["fingerprint"] = string.IsNullOrWhiteSpace(node.Fingerprint) ? "chrome" : node.Fingerprint
            };
            if (!string.IsNullOrWhiteSpace(sni))
                tlsSettings["serverName"] = sni;
            if (!string.IsNullOrWhiteSpace(node.Alpn))
            {
                var alpnArray = new JsonArray();
                // "h2, http/1.1" becomes ["h2","http/1.1"]. An Alpn made only of commas produces
                // no array.
                foreach (var item in node.Alpn.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    alpnArray.Add(item);
                if (alpnArray.Count > 0)
                    tlsSettings["alpn"] = alpnArray;
            }

            streamSettings["tlsSettings"] = tlsSettings;
        }

        // Adds transport-specific settings, and the path defaults to "/". ws always sends a Host
        // header, falling back to the node host. xhttp and httpupgrade set host only when one is
        // given, and tcp gets no settings block.
        switch (networkKey)
        {
            case "ws":
            {
                var wsSettings = new JsonObject { ["path"] = string.IsNullOrWhiteSpace(node.Path) ? "/" : node.Path! };
                var host = string.IsNullOrWhiteSpace(node.HostHeader) ? node.Host : node.HostHeader!;
                if (!string.IsNullOrWhiteSpace(host))
                    wsSettings["headers"] = new JsonObject { ["Host"] = host };
                streamSettings["wsSettings"] = wsSettings;
                break;
            }
            case "grpc":
                streamSettings["grpcSettings"] = new JsonObject
                {
                    ["serviceName"] = node.ServiceName ?? string.Empty
                };
                break;
            case "xhttp":
            {
                var xhttpSettings = new JsonObject
                {
                    ["path"] = string.IsNullOrWhiteSpace(node.Path) ? "/" : node.Path!
                };
                if (!string.IsNullOrWhiteSpace(node.HostHeader))
                    xhttpSettings["host"] = node.HostHeader!;
                streamSettings["xhttpSettings"] = xhttpSettings;
                break;
            }
            case "httpupgrade":
            {
                var httpUpgradeSettings = new JsonObject
                {
                    ["path"] = string.IsNullOrWhiteSpace(node.Path) ? "/" : node.Path!
                };
                if (!string.IsNullOrWhiteSpace(node.HostHeader))
                    httpUpgradeSettings["host"] = node.HostHeader!;
                streamSettings["httpupgradeSettings"] = httpUpgradeSettings;
                break;
            }
        }

        var proxyOutbound = new JsonObject
        {
            ["tag"] = "proxy",
            ["protocol"] = "vless",
            ["settings"] = new JsonObject
            {
                ["vnext"] = new JsonArray
                {
                    new JsonObject
                    {
                        // A single server entry, holding the one user built above.
                        ["address"] = node.Host,
                        ["port"] = node.Port,
                        ["users"] = new JsonArray(user)
                    }
                }
            },
            ["streamSettings"] = streamSettings
        };

        // The first rule sends the IP entries from Resources.UiStrings to direct, ahead of every
        // custom rule.
        var rules = new JsonArray
        {
            new JsonObject
            {
                ["type"] = "field",
                ["ip"] = new JsonArray
                {
                    Resources.UiStrings.gmr(),
                    Resources.UiStrings.gms(),
                    Resources.UiStrings.gmt(),
                    Resources.UiStrings.gmu(),
                    Resources.UiStrings.gmv(),
                    Resources.UiStrings.gmw(),
                    Resources.UiStrings.gmx()
                },
                ["outboundTag"] = "direct"
            }
        };

        // Custom lists are added block, then proxy, then direct. Since routing rules are tried in
        // list order, an entry present in both the block and direct lists is blocked.
        AddDomainRouteRule(customBlockDomains, "block", null);
        AddDomainRouteRule(customProxyDomains, "proxy", null);
        // These preset domains are prepended to the custom direct list, so a direct domain rule is
        // emitted even when no custom direct entries are given.
        string[] directDomains =
        [
            "geosite:category-ru",
            "domain:ru",
            "domain:xn--p1ai"
        ];
        AddDomainRouteRule(customDirectDomains, "direct", directDomains);

        // Sends traffic of the protocol named in Resources.UiStrings straight to direct. It is
        // placed after the custom rules, so custom entries take precedence over it.
        if (directByProtocol)
        {
            rules.Add(new JsonObject
            {
                ["type"] = "field",
                ["protocol"] = new JsonArray { Resources.UiStrings.giq() },
                ["outboundTag"] = "direct"
            });
        }

        // SmartRuDirect adds a direct domain rule from the Resources.UiStrings list. With
        // includeExtras it also adds one more domain and a separate direct IP rule.
        if (routingMode == VpnRoutingMode.SmartRuDirect)
        {
            var bypassDomains = new JsonArray
            {
                Resources.UiStrings.gne(),
                Resources.UiStrings.gnf(),
                Resources.UiStrings.gng(),
                Resources.UiStrings.gnh(),
                Resources.UiStrings.gni(),
                Resources.UiStrings.gnj(),
                Resources.UiStrings.gnk(),
                Resources.UiStrings.gnl(),
                Resources.UiStrings.gnm(),
                Resources.UiStrings.gnn(),
                Resources.UiStrings.gno(),
                Resources.UiStrings.gnp(),
                Resources.UiStrings.gnq(),
                Resources.UiStrings.gnr(),
                Resources.UiStrings.gns(),
                Resources.UiStrings.gnt(),
                Resources.UiStrings.gnu()
            };
            if (includeExtras)
                bypassDomains.Add(Resources.UiStrings.gnv());

            rules.Add(new JsonObject
            {
                ["type"] = "field",
                ["domain"] = bypassDomains,
                ["outboundTag"] = "direct"
            });

            if (includeExtras)
            {
                rules.Add(new JsonObject
                {
                    ["type"] = "field",
                    ["ip"] = new JsonArray { Resources.UiStrings.gnx() },
                    ["outboundTag"] = "direct"
                });
            }
        }

        // The catch-all comes last: any TCP or UDP traffic not matched by an earlier rule goes to
        // proxy.
        rules.Add(new JsonObject
        {
            ["type"] = "field",
            ["network"] = "tcp,udp",
            ["outboundTag"] = "proxy"
        });

        // Shared sniffing settings. Each inbound receives its own DeepClone because a JsonNode can
        // have only one parent, and adding the same instance twice throws.
        var sniffing = new JsonObject
        {
            ["enabled"] = true,
            ["destOverride"] = new JsonArray { "http", "tls", "quic" },
            [Resources.UiStrings.goc()] = false
        };

        var config = new JsonObject
        {
            ["log"] = new JsonObject
            {
                ["loglevel"] = "warning"
            },
            ["inbounds"] = new JsonArray
            {
                new JsonObject
                {
                    ["tag"] = "socks-in",
                    ["port"] = socksPort,
                    ["listen"] = listenAddress,
                    ["protocol"] = "mixed",
                    ["settings"] = new JsonObject
                    {
                        ["auth"] = "noauth",
                        ["udp"] = true,
                        [Resources.UiStrings.gon()] = 8
                    },
                    ["sniffing"] = sniffing.DeepClone()
                },
                new JsonObject
                {
                    ["tag"] = Resources.UiStrings.gop(),
                    ["port"] = httpPort,
                    ["listen"] = listenAddress,
                    ["protocol"] = "http",
                    ["settings"] = new JsonObject
                    {
                        [Resources.UiStrings.goq()] = false,
                        [Resources.UiStrings.gon()] = 8
                    },
                    ["sniffing"] = sniffing.DeepClone()
                }
            },
            ["outbounds"] = new JsonArray
            {
                proxyOutbound,
                new JsonObject
                {
                    ["tag"] = "direct",
                    ["protocol"] = "freedom",
                    ["settings"] = new JsonObject { ["domainStrategy"] = "UseIP" }
                },
                new JsonObject
                {
                    ["tag"] = "block",
                    ["protocol"] = "blackhole"
                }
            },
            ["routing"] = new JsonObject
            {
                ["domainStrategy"] = "AsIs",
                ["rules"] = rules
            }
        };

        // The writer is disposed in its own block, which flushes it, before ms.ToArray reads the
        // bytes. Reading inside the block could return incomplete JSON.
        using var ms = new MemoryStream();
        using (var writer = new System.Text.Json.Utf8JsonWriter(ms, new System.Text.Json.JsonWriterOptions { Indented = true }))
        {
            config.WriteTo(writer);
        }
        return Encoding.UTF8.GetString(ms.ToArray());

        // Classifies a custom list with the same includeExtras flag, then adds one domain rule and
        // one IP rule for the given outbound, each only when it has items. Prepended presets come
        // before the normalized domains. A null or empty list with no presets adds nothing.
        void AddDomainRouteRule(IEnumerable<string>? rawList, string outboundTag, string[]? prependDomains)
        {
            var (normalizedDomains, normalizedIps) = ClassifyEntries(rawList, includeExtras);
            var domainItems = new JsonArray();
            if (prependDomains != null)
            {
                foreach (var item in prependDomains)
                {
                    if (!string.IsNullOrWhiteSpace(item))
                        domainItems.Add(item);
                }
            }
            foreach (var item in normalizedDomains)
                domainItems.Add(item);

            if (domainItems.Count > 0)
            {
                rules.Add(new JsonObject
                {
                    ["type"] = "field",
                    ["domain"] = domainItems,
                    ["outboundTag"] = outboundTag
                });
            }

            if (normalizedIps.Count > 0)
            {
                var ipItems = new JsonArray();
                foreach (var item in normalizedIps)
                    ipItems.Add(item);

                rules.Add(new JsonObject
                {
                    ["type"] = "field",
                    ["ip"] = ipItems,
                    ["outboundTag"] = outboundTag
                });
            }
        }
    }

    /// <summary>
    /// Puts reality nodes first, and within each group puts the xtls-rprx-vision flow first. LINQ
    /// ordering is stable, so nodes otherwise keep their original order.
    /// </summary>
    private static List<VpnNodeEntry> SortNodes(List<VpnNodeEntry> nodes)
    {
        return nodes
            .OrderByDescending(n => string.Equals(n.Security, "reality", StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(n => string.Equals(n.Flow, "xtls-rprx-vision", StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    private static List<string> ParseDirectShareLinks(string raw)
    {
        var result = new List<string>();
        var lines = raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            var index = line.IndexOf("vless://", StringComparison.OrdinalIgnoreCase);
            if (index >= 0)
            {
                var candidate = line[index..].Trim().TrimEnd('"', '\'', '>', ')');
                result.Add(candidate);
            }
        }

        return result;
    }

    /// <summary>
    /// Accepts a single config object or an array of objects. For each config, "remarks", or
    /// failing that "ps", becomes the name. Every vless outbound's first vnext server and first
    /// user become a node. The port defaults to 443, and reality or tls settings fill the SNI,
    /// fingerprint and keys. Any exception, such as a non-string value where GetString is called,
    /// ends parsing and keeps the nodes collected so far.
    /// </summary>
    private static List<VpnNodeEntry> ParseNodesFromPayloadJson(string payload)
    {
        var result = new List<VpnNodeEntry>();
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(payload);
            var root = document.RootElement;
            var nodeDescriptors = new List<System.Text.Json.JsonElement>();

            if (root.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var item in root.EnumerateArray())
                {
                    if (item.ValueKind == System.Text.Json.JsonValueKind.Object)
                        nodeDescriptors.Add(item);
                }
            }
            else if (root.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                nodeDescriptors.Add(root);
            }

            foreach (var node in nodeDescriptors)
            {
                var title = node.TryGetProperty("remarks", out var remark) ? remark.GetString() ?? string.Empty : string.Empty;
                if (string.IsNullOrEmpty(title) && node.TryGetProperty("ps", out var ps))
                    title = ps.GetString() ?? string.Empty;

                if (!node.TryGetProperty("outbounds", out var outbounds) || outbounds.ValueKind != System.Text.Json.JsonValueKind.Array)
                    continue;

                foreach (var outbound in outbounds.EnumerateArray())
                {
                    if (!outbound.TryGetProperty("protocol", out var proto) ||
                        !string.Equals(proto.GetString(), "vless", StringComparison.OrdinalIgnoreCase) ||
                        !outbound.TryGetProperty("settings", out var settings) ||
                        !settings.TryGetProperty("vnext", out var vnext) ||
                        vnext.ValueKind != System.Text.Json.JsonValueKind.Array)
                        continue;

                    var firstVnext = vnext.EnumerateArray().FirstOrDefault();
                    if (firstVnext.ValueKind != System.Text.Json.JsonValueKind.Object)
                        continue;

                    var host = firstVnext.TryGetProperty("address", out var address) ? address.GetString()?.Trim() ?? string.Empty : string.Empty;
                    var port = firstVnext.TryGetProperty("port", out var portElement) && portElement.TryGetInt32(out var portInt) ? portInt : 443;

                    if (!firstVnext.TryGetProperty("users", out var users) || users.ValueKind != System.Text.Json.JsonValueKind.Array)
                        continue;

                    var firstUser = users.EnumerateArray().FirstOrDefault();
                    if (firstUser.ValueKind != System.Text.Json.JsonValueKind.Object)
                        continue;

                    var uuid = firstUser.TryGetProperty("id", out var idElement) ? idElement.GetString()?.Trim() ?? string.Empty : string.Empty;
                    var flow = firstUser.TryGetProperty("flow", out var flowElement) ? flowElement.GetString()?.Trim() ?? string.Empty : string.Empty;

                    if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(uuid))
                        continue;

                    var security = "none";
                    var network = "tcp";
                    var sni = string.Empty;
                    var fingerprint = "chrome";
                    var publicKey = string.Empty;
                    var shortId = string.Empty;
                    var spiderX = string.Empty;

                    if (outbound.TryGetProperty("streamSettings", out var stream) && stream.ValueKind == System.Text.Json.JsonValueKind.Object)
                    {
                        if (stream.TryGetProperty("network", out var stNet))
                            network = stNet.GetString()?.ToLowerInvariant() ?? "tcp";
                        if (stream.TryGetProperty("security", out var stSec))
                            security = stSec.GetString()?.ToLowerInvariant() ?? "none";

                        if (stream.TryGetProperty("realitySettings", out var reality) && reality.ValueKind == System.Text.Json.JsonValueKind.Object)
                        {
                            sni = reality.TryGetProperty("serverName", out var realSni) ? realSni.GetString() ?? string.Empty : string.Empty;
                            fingerprint = reality.TryGetProperty("fingerprint", out var realFp) ? realFp.GetString() ?? "chrome" : "chrome";
                            publicKey = reality.TryGetProperty("publicKey", out var realPk) ? realPk.GetString() ?? string.Empty : string.Empty;
                            shortId = reality.TryGetProperty("shortId", out var realSid) ? realSid.GetString() ?? string.Empty : string.Empty;
                            spiderX = reality.TryGetProperty("spiderX", out var realSpx) ? realSpx.GetString() ?? string.Empty : string.Empty;
                        }
                        else if (stream.TryGetProperty("tlsSettings", out var tls) && tls.ValueKind == System.Text.Json.JsonValueKind.Object)
                        {
                            sni = tls.TryGetProperty("serverName", out var tlsSni) ? tlsSni.GetString() ?? string.Empty : string.Empty;
                            fingerprint = tls.TryGetProperty("fingerprint", out var tlsFp) ? tlsFp.GetString() ?? "chrome" : "chrome";
                        }
                    }

                    var displayName = string.IsNullOrWhiteSpace(title) ? "VLESS Node " + host : title;
                    var stableKey = $"{host}:{port}:{uuid}:{publicKey}:{shortId}:{network}";
                    var id = ComputeStableHash(stableKey);
                    // RawUri is rebuilt from these fields only. Empty values appear as empty
                    // parameters, as in "&pbk=&sid=", and only the name is percent-escaped.
                    var raw = $"vless://{uuid}@{host}:{port}?type={network}&security={security}&sni={sni}&fp={fingerprint}&pbk={publicKey}&sid={shortId}&flow={flow}#{Uri.EscapeDataString(displayName)}";

                    result.Add(new VpnNodeEntry
                    {
                        Id = id,
                        RawUri = raw,
                        Name = displayName,
                        Host = host,
                        Port = port,
                        Uuid = uuid,
                        Flow = flow,
                        Security = security,
                        Sni = sni,
                        Fingerprint = fingerprint,
                        PublicKey = publicKey,
                        ShortId = shortId,
                        SpiderX = spiderX,
                        Network = network
                    });
                }
            }
        }
        catch
        {
        }

        // Uses the same dedup key as ParseNodeList, so the JSON and share-link paths collapse
        // duplicates the same way.
        return result
            .GroupBy(n => $"{n.Host}:{n.Port}:{n.Uuid}:{n.PublicKey}:{n.ShortId}", StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();
    }

    /// <summary>
    /// "[::1]:8443" gives ("::1", 8443), and "h:80" gives ("h", 80). "h", "h:x" and out-of-range
    /// ports fall back to 443. Unbracketed text with several colons is returned whole as the host
    /// with port 443, and a '[' without ']' falls through to the colon logic.
    /// </summary>
    private static (string Host, int Port) ParseHostAndPortFromNodeServer(string serverSection)
    {
        if (serverSection.StartsWith("["))
        {
            var end = serverSection.IndexOf(']');
            if (end > 0)
            {
                var ip = serverSection.Substring(1, end - 1).Trim();
                var rest = serverSection[(end + 1)..].Trim();
                var portFromBracket = 443;
                if (rest.StartsWith(":"))
                {
                    var portText = rest[1..];
                    if (int.TryParse(portText, out var p) && p is >= 1 and <= 65535)
                        portFromBracket = p;
                }

                return (ip, portFromBracket);
            }
        }

        var lastColon = serverSection.LastIndexOf(':');
        if (lastColon > 0 && serverSection.IndexOf(':') == lastColon)
        {
            var host = serverSection[..lastColon].Trim();
            var portText = serverSection[(lastColon + 1)..].Trim();
            var parsedPort = int.TryParse(portText, out var p) && p is >= 1 and <= 65535 ? p : 443;
            return (host, parsedPort);
        }

        return (serverSection.Trim(), 443);
    }

    /// <summary>
    /// Splits on '&amp;' and skips pairs with no '=' or an empty key. Keys and values are both
    /// decoded, and keys are lowercased. The first occurrence of a key wins, so "sni=a&amp;SNI=b"
    /// keeps "a". Values are not trimmed here; GetQueryValue trims them.
    /// </summary>
    private static Dictionary<string, string> ParseQueryParameters(string query)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(query))
            return result;

        var pairs = query.Split('&', StringSplitOptions.RemoveEmptyEntries);
        foreach (var pair in pairs)
        {
            var idx = pair.IndexOf('=');
            if (idx <= 0)
                continue;

            var key = DecodeShareValue(pair[..idx]).Trim().ToLowerInvariant();
            var value = DecodeShareValue(pair[(idx + 1)..]);
            if (string.IsNullOrEmpty(key) || result.ContainsKey(key))
                continue;

            result[key] = value;
        }

        return result;
    }

    /// <summary>
    /// Percent-decodes a value; Uri.UnescapeDataString leaves '+' as '+' rather than a space. If it
    /// throws, WebUtility.UrlDecode is tried with '+' escaped first so it still stays '+'. If that
    /// throws too, the raw value is returned.
    /// </summary>
    private static string DecodeShareValue(string value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        try
        {
            return Uri.UnescapeDataString(value);
        }
        catch
        {
            try
            {
                var safe = value.Replace("+", "%2B");
                return WebUtility.UrlDecode(safe);
            }
            catch
            {
                return value;
            }
        }
    }

    private static string? TryDecodeCompactBase64Utf8(string raw)
    {
        var cleaned = raw
            .Replace(Resources.UiStrings.gjx(), string.Empty)
            .Replace(Resources.UiStrings.gcr(), string.Empty)
            .Replace(Resources.UiStrings.fxg(), string.Empty)
            .Trim();
        if (cleaned.Length < 16)
            return null;

        var b64 = cleaned.Replace('-', '+').Replace('_', '/');
        var pad = b64.Length % 4;
        if (pad == 2) b64 += "==";
        else if (pad == 3) b64 += "=";

        try
        {
            var decoded = Convert.FromBase64String(b64);
            var result = Encoding.UTF8.GetString(decoded);
            if (result.Contains("vless://", StringComparison.OrdinalIgnoreCase))
                return result;
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Returns the first 8 bytes of the SHA-256 of the UTF-8 text as 16 lowercase hex characters.
    /// Equal input always gives an equal Id.
    /// </summary>
    private static string ComputeStableHash(string raw)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        return Convert.ToHexString(bytes, 0, 8).ToLowerInvariant();
    }
}
