/*
 * Holds client settings with defaults, plus a one-time migration that swaps one fixed old server
 * address for the public default.
 */
namespace DarkOrbit.Shared;

public sealed class ClientConfig
{
    public const string PublicServer = "https://play.example/";
    public int ConfigVersion { get; set; }
    public bool Migrate(ClientConfig defaults)
    {
        // Any version of 1 or more returns false, so a second call changes nothing.
        if (ConfigVersion >= 1) return false;
        if (defaults.Server == PublicServer && Server == "http://192.168.1.198/") Server = defaults.Server;
        ConfigVersion = 1;
        return true;
    }
    public string Server { get; set; } = PublicServer;
    public string ProjectorPath { get; set; } = "";
    public string ProjectorSha256 { get; set; } = "";
    public bool RememberLogin { get; set; } = true;
}
