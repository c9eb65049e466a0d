using System;
using MonoMac.Foundation;
using MonoMac.AppKit;

namespace ELDERO.Network.Server
{
	[Register ("StatusWindow")]
	public partial class StatusWindow : NSWindow
	{
		#region Constructors

		// Called when created from unmanaged code
		public StatusWindow (IntPtr handle) : base (handle)
		{
			// Shared by both constructors so the window sets itself up the same way whichever path
			// creates it.
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public StatusWindow (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		void Initialize ()
		{
		}
		#endregion
	}
}
