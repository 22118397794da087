/*
 * Checks the Windows proxy bypass list without writing the registry. It invokes the private static
 * BuildBypassList through reflection and splits the result on the UiStrings separator.
 */
using System.Reflection;
using Resources;
using tabletka.Models;
using tabletka.Services;
using Xunit;

namespace tabletka.Tests;

// Enable writes the Windows registry; the bypass list it writes is built by BuildBypassList.
public class SystemProxyTests
{
    private static List<string> BypassList(VpnRoutingMode mode, string? direct, string? proxy)
    {
        var build = typeof(WindowsSystemProxyService).GetMethod("BuildBypassList", BindingFlags.NonPublic | BindingFlags.Static)!;
        // Arguments follow the method's order: mode, direct list, proxied list, and a fourth
        // argument left null. A null string passes no list at all.
        var list = (string)build.Invoke(null, [mode, direct == null ? null : new[] { direct }, proxy == null ? null : new[] { proxy }, null])!;
        return list.Split(UiStrings.BypassSeparator()).ToList();
    }

    [Theory]
    [InlineData(VpnRoutingMode.FullVpn, null, true)]
    [InlineData(VpnRoutingMode.SmartRuDirect, null, false)]
    [InlineData(VpnRoutingMode.FullVpn, "cdn.BroadDomainSuffix1", false)] // a broad proxied domain keeps them out
    public void FullVpnAddsItsExtraBypassEntries(VpnRoutingMode mode, string? proxy, bool expected)
    {
        Assert.Equal(expected, BypassList(mode, null, proxy).Contains(UiStrings.FullVpnBypass1()));
    }

    [Fact]
    public void DirectDomainsBypassWithTheirSubdomainsUnlessProxiedAndLocalComesLast()
    {
        // Three newline-separated direct entries, of which both.example is also proxied.
        var list = BypassList(VpnRoutingMode.SmartRuDirect, "BypassPattern01\nboth.example\nmy.example", "both.example");

        // Entries matching BypassPattern01 come first and only once. The user's domain gets a
        // wildcard twin, the local token ends the list, and a proxied domain is left out.
        Assert.Equal(UiStrings.BypassPattern01(), list[0]);
        Assert.Single(list, p => p.Equals(UiStrings.BypassPattern01(), StringComparison.OrdinalIgnoreCase));
        Assert.Equal(["my.example", "*.my.example", UiStrings.LocalBypassToken()], list.TakeLast(3));
        Assert.DoesNotContain(list, p => p.Contains("both.example"));
    }
}
