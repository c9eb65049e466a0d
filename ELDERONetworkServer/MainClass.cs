/*
 * Entry point: binds Cocoa, then runs the AppKit event loop until quit.
 */
using MonoMac.Foundation;
using MonoMac.AppKit;

namespace ELDERO.Network.Server
{
	class MainClass
	{
		static void Main (string[] args)
		{
			NSApplication.Init ();
            NSApplication.Main(args);
		}
	}
}
