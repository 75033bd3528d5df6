using System.IO.Pipes;

namespace DarkOrbit.Desktop;
// net48 lacks PipeOptions.CurrentUserOnly; .NET's value is supplied as a static extension member,
// the way Polyfill supplies members, so ListenForProtocol keeps its line. Mono accepts the value.
static class PipeOptionsPolyfill
{
	extension(PipeOptions)
	{
		public static PipeOptions CurrentUserOnly => (PipeOptions)0x20000000;
	}
}
