using DarkOrbit.Shared;

namespace DarkOrbit.Tests;

public class SharedTests
{
    static readonly LaunchPolicy Policy = new(new Uri("https://play.example/"));
    const string Map = "https://play.example/spacemap/preloader.swf?userID=42&sessionID=abcdefghij123456";

    [Fact]
    public void ServerMustBeABareOriginAndSameOriginMatchesSchemeHostAndPort()
    {
        // A server address is refused if it has a path, a query, user info, or a scheme other than
        // http or https.
        foreach (var bad in new[] { "https://play.example/path", "https://play.example/?q=1", "https://user:pw@play.example/", "ftp://play.example/" })
            Assert.Throws<ArgumentException>(() => LaunchPolicy.ValidateServer(new Uri(bad)));
        Assert.True(Policy.SameOrigin("https://play.example/home?x=1"));
        // Scheme, port, host and user info each break the match. A string that is not a URL gives
        // false rather than an exception.
        foreach (var other in new[] { "http://play.example/", "https://play.example:8443/", "https://other.example/", "https://user@play.example/", "not a url" })
            Assert.False(Policy.SameOrigin(other));
    }

    [Fact]
    public void MapAddressIsRebuiltFromFixedValuesAndCheckedParameters()
    {
        // The output follows one fixed order with lang=en first. Here the unknown parameter evil
        // is dropped, mapID=9 gives way to mapID=1, and gameclientHash=ABC123 is carried over at
        // the end.
        Assert.Equal("https://play.example/spacemap/preloader.swf?lang=en&userID=42&sessionID=abcdefghij123456&basePath=spacemap&host=play.example&chatHost=play.example&useHash=0&display2d=1&autoStartEnabled=1&mapID=1&allowChat=1&pid=563&gameclientHash=ABC123",
            Policy.Compact(Map + "&display2d=1&gameclientHash=ABC123&mapID=9&evil=1"));
        // In order, these are refused for: a userID with a letter, a sessionID that is too short,
        // a non-hex gameclientHash, a second userID written with a percent escape, and a parameter
        // with no value.
        foreach (var bad in new[] { "userID=4x&sessionID=abcdefghij123456", "userID=42&sessionID=short", "userID=42&sessionID=abcdefghij123456&gameclientHash=xyz", "userID=42&sessionID=abcdefghij123456&userI%44=43", "userID=42&sessionID=abcdefghij123456&flag" })
            Assert.Throws<ArgumentException>(() => Policy.Compact("https://play.example/spacemap/preloader.swf?" + bad));
        Assert.Throws<ArgumentException>(() => Policy.Compact("https://other.example/spacemap/preloader.swf?userID=42&sessionID=abcdefghij123456"));
        Assert.Throws<ArgumentException>(() => Policy.Compact("https://play.example/spacemap/other.swf?userID=42&sessionID=abcdefghij123456"));
    }

    [Fact]
    public void LongServerDropsUseHashThenAllowChatThenFails()
    {
        // The host is (hostLength - 8) letters plus ".example", so it is exactly hostLength
        // characters long. For example, 27 gives 19 letters plus 8. The host appears in the
        // rebuilt address at least three times, as origin, host and chatHost, so each extra
        // character adds at least three to the address.
        string Launch(int hostLength)
        {
            var server = "https://" + new string('a', hostLength - 8) + ".example/";
            return new LaunchPolicy(new Uri(server)).Compact(server + "spacemap/preloader.swf?userID=42&sessionID=abcdefghij123456");
        }
        var dropped = Launch(27);
        Assert.DoesNotContain("useHash", dropped);
        Assert.Contains("allowChat", dropped);
        Assert.DoesNotContain("allowChat", Launch(30));
        Assert.Throws<ArgumentException>(() => Launch(33));
    }

    [Fact]
    public void MessagesAndProtocolLinksAreCheckedBeforeTheTarget()
    {
        var message = "{\"type\":\"launch-game\",\"target\":\"" + Map + "\"}";
        Assert.StartsWith("https://play.example/spacemap/preloader.swf?lang=en&userID=42", Policy.FromMessage("https://play.example/map-revolution", message));
        Assert.Throws<ArgumentException>(() => Policy.FromMessage("https://evil.example/", message));
        Assert.Throws<ArgumentException>(() => Policy.FromMessage("https://play.example/", message.Replace("launch-game", "other")));
        // 16 KiB of padding must be refused before the JSON is read, so the limit on a message
        // lies below that size.
        Assert.Throws<ArgumentException>(() => Policy.FromMessage("https://play.example/", message.Replace("}", new string(' ', 16 * 1024) + "}")));
        var link = "darkorbit-local://launch?target=" + Uri.EscapeDataString(Map);
        Assert.StartsWith("https://play.example/spacemap/preloader.swf?lang=en&userID=42", Policy.FromProtocol("https://play.example/", link));
        // Refused in turn: another scheme, another action, a fragment, and a second target
        // parameter.
        foreach (var bad in new[] { link.Replace("darkorbit-local:", "http:"), link.Replace("//launch", "//other"), link + "#x", link + "&target=x" })
            Assert.Throws<ArgumentException>(() => Policy.FromProtocol("https://play.example/", bad));
        Assert.Throws<ArgumentException>(() => Policy.FromProtocol("https://evil.example/", link));
    }

    [Fact]
    public void MigrateMovesOnlyTheOldLanDefaultOnce()
    {
        // Migrate returns true when it changed the config. Only the old LAN address is replaced,
        // and only when the defaults passed in still differ from it. A config already at version 1
        // is left as it is.
        var lan = new ClientConfig { Server = "http://192.168.1.198/" };
        Assert.True(lan.Migrate(new ClientConfig()));
        Assert.Equal(ClientConfig.PublicServer, lan.Server);
        Assert.Equal(1, lan.ConfigVersion);
        Assert.False(lan.Migrate(new ClientConfig()));
        var elsewhere = new ClientConfig { Server = "http://192.168.1.198/" };
        Assert.True(elsewhere.Migrate(new ClientConfig { Server = "https://other.example/" }));
        Assert.Equal("http://192.168.1.198/", elsewhere.Server);
        var custom = new ClientConfig { Server = "https://mine.example/" };
        custom.Migrate(new ClientConfig());
        Assert.Equal("https://mine.example/", custom.Server);
        var migrated = new ClientConfig { ConfigVersion = 1, Server = "http://192.168.1.198/" };
        Assert.False(migrated.Migrate(new ClientConfig()));
        Assert.Equal("http://192.168.1.198/", migrated.Server);
    }
}
