// Stand-in for the WebView2 control of the Microsoft.Web.WebView2 package; see Core.cs.
using Microsoft.Web.WebView2.Core;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
	readonly Label title = new() { Dock = DockStyle.Top, Height = 60, Font = new Font(FontFamily.GenericSansSerif, 16), Padding = new Padding(12) };
	readonly FlowLayoutPanel links = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoScroll = true, Padding = new Padding(12) };

	public WebView2() { BackColor = Color.White; Controls.Add(links); Controls.Add(title); }

	/// <summary>Null until EnsureCoreWebView2Async has completed.</summary>
	public CoreWebView2 CoreWebView2 { get; private set; } = null!;

	/// <summary>
	/// Here a null environment fails when UserDataFolder is read. The real method accepts null and
	/// creates a default environment.
	/// </summary>
	public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
	{
		// Completes asynchronously, as the real control does.
		await Task.Yield();
		CoreWebView2 ??= new(environment.UserDataFolder, Show);
	}

	void Show(string caption, List<CoreWebView2Link> items)
	{
		title.Text = caption;
		links.Controls.Clear();
		foreach (var item in items)
		{
			var link = new LinkLabel { Text = item.Text == "" ? item.Uri : item.Text, AutoSize = true, Font = new Font(FontFamily.GenericSansSerif, 12) };
			link.LinkClicked += (_, _) => CoreWebView2.Click(item);
			links.Controls.Add(link);
		}
	}
}
