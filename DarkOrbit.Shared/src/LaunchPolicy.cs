using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace DarkOrbit.Shared;

public sealed class LaunchPolicy(Uri server)
{
    public Uri Server { get; } = ValidateServer(server);

    public static Uri ValidateServer(Uri value)
    {
        if (!value.IsAbsoluteUri || value.Scheme is not ("http" or "https") || value.UserInfo != "" || value.AbsolutePath != "/" || value.Query != "" || value.Fragment != "")
            throw new ArgumentException("Configure a origem HTTP/HTTPS do servidor, sem caminho ou credenciais.");
        return value;
    }

    public bool SameOrigin(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Server.Scheme && uri.IdnHost == Server.IdnHost && uri.Port == Server.Port && uri.UserInfo == "";

    public string FromMessage(string source, string json)
    {
        // Origin and size are checked before parsing. A missing property makes GetProperty throw
        // KeyNotFoundException, not ArgumentException.
        if (!SameOrigin(source) || json.Length > 16 * 1024) throw new ArgumentException("Origem não autorizada.");
        using var document = JsonDocument.Parse(json);
        if (document.RootElement.GetProperty("type").GetString() != "launch-game") throw new ArgumentException("Comando não autorizado.");
        return Compact(document.RootElement.GetProperty("target").GetString() ?? "");
    }

    public string FromProtocol(string source, string value)
    {
        if (!SameOrigin(source) || value.Length > 16 * 1024 || !Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != "darkorbit-local" || uri.Host != "launch" || uri.UserInfo != "" || uri.Fragment != "")
            throw new ArgumentException("Comando não autorizado.");
        return Compact(ParseQuery(uri.Query).GetValueOrDefault("target") ?? "");
    }

    public string Compact(string value)
    {
        // The target must name the preloader on the server's own origin. Its query is then
        // validated again key by key.
        if (!SameOrigin(value) || value.Length > 8192 || !Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.AbsolutePath != "/spacemap/preloader.swf" || uri.Fragment != "")
            throw new ArgumentException("URL do mapa não autorizada.");
        var args = ParseQuery(uri.Query);
        string Required(string key, Func<string, bool> valid)
        {
            var item = args.GetValueOrDefault(key) ?? "";
            if (!valid(item)) throw new ArgumentException("Parâmetros do mapa inválidos.");
            return item;
        }
        // For example, userID 12345 passes. sessionID must be 16 to 64 ASCII letters or digits.
        var userID = Required("userID", x => x.Length is > 0 and <= 10 && x.All(char.IsAsciiDigit));
        var sessionID = Required("sessionID", x => x.Length is >= 16 and <= 64 && x.All(char.IsAsciiLetterOrDigit));
        // Only these keys reach the output. host and chatHost come from the configured server, and
        // display2d is 1 only when the request sent exactly "1".
        var compact = new Dictionary<string, string>
        {
            ["lang"] = "en", ["userID"] = userID, ["sessionID"] = sessionID, ["basePath"] = "spacemap", ["host"] = Server.Host, ["chatHost"] = Server.Host,
            ["useHash"] = "0", ["display2d"] = args.GetValueOrDefault("display2d") == "1" ? "1" : "2", ["autoStartEnabled"] = "1",
            ["mapID"] = "1", ["allowChat"] = "1", ["pid"] = "563"
        };
        if (args.TryGetValue("gameclientHash", out var hash))
        {
            if (hash.Length is < 1 or > 40 || !hash.All(char.IsAsciiHexDigit)) throw new ArgumentException("Versão do cliente inválida.");
            compact["gameclientHash"] = hash;
        }
        var target = Server.GetLeftPart(UriPartial.Authority) + "/spacemap/preloader.swf?";
        // useHash and then allowChat are dropped, with a fresh encoding before each length check.
        // The call fails if the result is still over 255.
        if (Encode().Length > 255) compact.Remove("useHash");
        if (Encode().Length > 255) compact.Remove("allowChat");
        var encoded = Encode();
        if (encoded.Length > 255) throw new ArgumentException("Endereço do servidor muito longo para este Projector. Use um endereço mais curto.");
        return encoded;
        string Encode() => target + string.Join("&", compact.Select(x => Uri.EscapeDataString(x.Key) + "=" + Uri.EscapeDataString(x.Value)));
    }

    private static Dictionary<string, string> ParseQuery(string query)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // Empty segments are skipped, and each remaining one needs "=". A key repeated after
        // unescaping throws, so a=1&a=2 is rejected.
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            if (parts.Length != 2 || !result.TryAdd(Uri.UnescapeDataString(parts[0]), Uri.UnescapeDataString(parts[1]))) throw new ArgumentException("Parâmetros duplicados ou inválidos.");
        }
        return result;
    }
}
