using System;
using MonoMac.Foundation;
using MonoMac.AppKit;

namespace ELDERO.Network.Server
{
	[Register ("MainWindow")]
	public partial class MainWindow : NSWindow
	{
		#region Constructors

		// Called when created from unmanaged code
		public MainWindow (IntPtr handle) : base (handle)
		{
			// Shared by both constructors so the window sets itself up the same way whichever path
			// creates it.
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public MainWindow (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		void Initialize ()
		{
		}
		#endregion
	}
}
