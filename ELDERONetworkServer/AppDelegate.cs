/*
 * Creates the main window controller at launch and brings its window to the front, and brings that
 * same window back when the app is reopened with none visible; the controller is kept in a field
 * so reopening can reach it.
 */
using MonoMac.Foundation;
using MonoMac.AppKit;

namespace ELDERO.Network.Server
{
	[Register ("AppDelegate")]
	public class AppDelegate : NSApplicationDelegate
	{
		MainWindowController mainWindowController;

		public AppDelegate ()
		{
		}

		public override void FinishedLaunching (NSObject notification)
		{
			mainWindowController = new MainWindowController ();
			mainWindowController.Window.MakeKeyAndOrderFront (this);
		}
		
		public override bool ApplicationShouldHandleReopen (NSApplication sender, bool hasVisibleWindows)
		{
            if ( ! hasVisibleWindows ) {
                mainWindowController.Window.MakeKeyAndOrderFront(this);
            }
            return true;
		}
	}
}
