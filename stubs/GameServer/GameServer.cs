// Stand-in for the game's web server, so the desktop client can be used on a machine without one:
// the central, the map page that MainForm's script reads, the map file the launch checks, a
// download and logout. Sessions live in memory; there is no game.
using System.Net;
using System.Text;

namespace DarkOrbit.Stubs;

public static class GameServer
{
	static void Main(string[] args)
	{
		var listener = Start(args.FirstOrDefault() ?? "http://127.0.0.1:8080/");
		Console.WriteLine("Servidor em " + listener.Prefixes.First());
		Thread.Sleep(Timeout.Infinite);
	}

	/// <summary>Serves the pages on the prefix given, such as http://127.0.0.1:8080/, until the listener is stopped.</summary>
	public static HttpListener Start(string prefix)
	{
		var listener = new HttpListener();
		listener.Prefixes.Add(prefix);
		listener.Start();
		// Off the caller's SynchronizationContext, so that a caller blocking its thread does not stall the server.
		_ = Task.Run(() => Serve(listener));
		return listener;
	}

	static async Task Serve(HttpListener listener)
	{
		// sessionID → userID
		var sessions = new Dictionary<string, string>();
		var random = new Random();
		while (listener.IsListening)
		{
			var context = await listener.GetContextAsync();
			var (request, response) = (context.Request, context.Response);
			Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery}");
			var origin = request.Url.GetLeftPart(UriPartial.Authority);
			var sessionID = request.Cookies["session"]?.Value ?? "";
			string Page(string title, string body) => $"<!doctype html><html><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(title)}</title></head><body>{body}</body></html>";
			string? page = null;
			if (request.Url.AbsolutePath is "/" or "/home" or "/map-revolution")
			{
				// A new visitor gets a new session.
				if (!sessions.TryGetValue(sessionID, out var userID))
				{
					sessionID = Guid.NewGuid().ToString("N");
					sessions[sessionID] = userID = random.Next(1, 1000000).ToString();
					response.AppendHeader("Set-Cookie", $"session={sessionID}; Path=/; Max-Age=2592000; HttpOnly");
				}
				var map = $"{origin}/spacemap/preloader.swf?userID={userID}&sessionID={sessionID}";
				page = request.Url.AbsolutePath == "/map-revolution"
					? Page($"Iniciar jogo — userID {userID}", $"<input id=\"flash-url\" value=\"{WebUtility.HtmlEncode(map)}\"><a id=\"projector-launch\" href=\"darkorbit-local://launch?target={Uri.EscapeDataString(map)}\">Abrir o mapa</a>"
						+ "<p class=\"manual\">Sem o aplicativo, abra o endereço acima num Flash Player Projector.</p><p class=\"notice\">O mapa abre numa janela à parte.</p><a href=\"/home\">Central</a>")
					: Page($"Central — userID {userID}, sessionID {sessionID}", "<a href=\"/map-revolution\">Iniciar jogo</a><a href=\"/api/logout\">Sair da conta</a>"
						+ "<a href=\"https://www.example.org/forum/topic?id=1#top\">Fórum (site externo)</a><a href=\"/home\" target=\"_blank\">Central em nova janela</a>"
						+ "<a href=\"https://www.example.org/news\" target=\"_blank\">Notícias em nova janela (site externo)</a><a href=\"/download\">Baixar o cliente</a>");
			}
			else if (request.Url.AbsolutePath == "/api/logout")
			{
				sessions.Remove(sessionID);
				response.AppendHeader("Set-Cookie", "session=; Path=/; Max-Age=0");
				page = Page("Sessão encerrada", "<a href=\"/home\">Entrar de novo</a>");
			}
			else if (request.Url.AbsolutePath == "/download")
			{
				response.AppendHeader("Content-Disposition", "attachment; filename=\"client.zip\"");
				page = "";
			}
			else if (request.Url.AbsolutePath == "/spacemap/preloader.swf")
				// A blank placeholder: the real map file is not ours to ship.
				response.ContentType = "application/x-shockwave-flash";
			else
				(response.StatusCode, page) = (404, Page("Não encontrado", "<a href=\"/home\">Central</a>"));
			if (page != null) response.ContentType ??= "text/html; charset=utf-8";
			var bytes = Encoding.UTF8.GetBytes(page ?? "");
			response.ContentLength64 = bytes.Length;
			if (request.HttpMethod != "HEAD") response.OutputStream.Write(bytes, 0, bytes.Length);
			response.Close();
		}
	}
}
