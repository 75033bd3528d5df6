// Stand-in for the Flash Player projector that MainForm starts with the map address: it shows the
// address and the answer to one GET of it, and ends when its window is closed. It plays nothing.
namespace DarkOrbit.Stubs;

static class FlashProjector
{
	[STAThread]
	static void Main(string[] args)
	{
		var address = string.Join(" ", args);
		var text = new Label { Dock = DockStyle.Fill, Padding = new Padding(20), UseMnemonic = false, Text = "Mapa: " + address + "\n\nGET: ..." };
		using var window = new Form { Text = "Flash Player Projector (stand-in)", Width = 900, Height = 300 };
		window.Controls.Add(text);
		window.Shown += async (_, _) =>
		{
			try
			{
				using var http = new HttpClient();
				using var response = await http.GetAsync(address);
				text.Text = text.Text.Replace("...", $"{(int)response.StatusCode} {response.ReasonPhrase}, {response.Content.Headers.ContentType}");
			}
			catch (Exception ex) { text.Text = text.Text.Replace("...", ex.GetType().Name); }
		};
		Application.Run(window);
	}
}
