namespace DarkOrbit.Desktop;
// Newer Windows Forms SDKs generate this class; the net48 build has no generator, so it is written here.
internal static class ApplicationConfiguration
{
	public static void Initialize() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); }
}
