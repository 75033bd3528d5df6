/*
 * Starts the client once per user and data root. A second start that carries a darkorbit-local:
 * argument forwards it over a named pipe to the running instance. The first instance loads the
 * packaged defaults, takes the saved config instead when it exists, migrates it, builds a
 * LaunchPolicy and runs MainForm. Save writes the config, and Log appends short diagnostic lines.
 */
using DarkOrbit.Shared;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DarkOrbit.Desktop;
internal static class Program
{
	public static string DataRoot { get; }
	public static string ConfigFile => Path.Combine(DataRoot, "config.json");
	static string DefaultDataRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DarkOrbitLocal");

	static Program()
	{
		var custom = Environment.GetEnvironmentVariable("DARKORBIT_CLIENT_DATA_ROOT");
		// A non-empty environment variable replaces the default data folder.
		DataRoot = custom is { Length: > 0 } ? Path.GetFullPath(custom) : DefaultDataRoot;
	}

	[STAThread]
	static void Main(string[] args)
	{
		ApplicationConfiguration.Initialize();
		Directory.CreateDirectory(DataRoot);
		// A non-default root gets the first 16 hex digits of the SHA-256 of its upper-cased path,
		// so the mutex and pipe names differ per root while case variants of one path share them.
		var suffix = DataRoot.Equals(DefaultDataRoot, StringComparison.OrdinalIgnoreCase) ? "" : "-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(DataRoot.ToUpperInvariant()))).Substring(0, 16);
		var pipeName = "BelriRixLauncher-" + Environment.UserName + suffix;
		// Only a single argument that starts with the scheme counts as a protocol URI.
		var protocol = args.Length == 1 && args[0].StartsWith("darkorbit-local:", StringComparison.OrdinalIgnoreCase) ? args[0] : null;
		// The mutex stays owned until Main returns.
		using var mutex = new Mutex(true, "Local\\DarkOrbitDesktop-" + Environment.UserName + suffix, out var created);
		if (!created)
		{
			// If forwarding fails, the user is told the app is already open.
			if (protocol != null && ForwardProtocol(pipeName, protocol)) return;
			MessageBox.Show("O BelriRix já está aberto. Use a janela existente.", "BelriRix");
			return;
		}
		try
		{
			var defaults = JsonSerializer.Deserialize<ClientConfig>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "client-defaults.json"))) ?? new ClientConfig();
			var config = File.Exists(ConfigFile) ? JsonSerializer.Deserialize<ClientConfig>(File.ReadAllText(ConfigFile)) ?? defaults : defaults;
			// When Migrate returns true, the updated config is written back.
			if (config.Migrate(defaults)) Save(config);
			var policy = new LaunchPolicy(new Uri(config.Server));
			Application.Run(new MainForm(config, policy, pipeName, protocol));
		}
		catch (Exception ex)
		{
			Log(ex);
			MessageBox.Show("Não foi possível abrir o aplicativo. Verifique config.json em %LocalAppData%\\DarkOrbitLocal ou reinstale o aplicativo.", "BelriRix");
		}
	}

	internal static bool ForwardProtocol(string pipeName, string protocol)
	{
		try
		{
			using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out, PipeOptions.Asynchronous);
			// Waits up to 1.5 s for the running instance's pipe.
			pipe.Connect(1500);
			using var writer = new StreamWriter(pipe, Encoding.UTF8) { AutoFlush = true };
			writer.WriteLine(protocol);
			return true;
		}
		catch (Exception ex) { Log(ex); return false; }
	}

	public static void Save(ClientConfig config) => File.WriteAllText(ConfigFile, JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }));

	public static void Log(Exception ex)
	{
		try
		{
			var file = Path.Combine(DataRoot, "diagnostic.log");
			// Above 512000 bytes the log becomes the single ".previous" file, replacing the older
			// one.
			if (File.Exists(file) && new FileInfo(file).Length > 512000) File.Move(file, file + ".previous", true);
			// Records only time, exception type and HResult, and any failure while logging is
			// swallowed.
			File.AppendAllText(file, $"{DateTimeOffset.UtcNow:O} {ex.GetType().Name} 0x{ex.HResult:X8}\n");
		}
		catch { }
	}
}
