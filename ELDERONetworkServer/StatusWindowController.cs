/*
 * Shows a modal snapshot of an AirComixServer's statistics and addresses. The caller passes the
 * server through SetServer before the window is loaded. AwakeFromNib then calls RefreshUI, which
 * fills each label once, and OKButtonClicked closes the window and ends the modal session.
 */
using System;
using MonoMac.Foundation;
using MonoMac.AppKit;

namespace ELDERO.Network.Server
{
	[Register ("StatusWindowController")]
	public partial class StatusWindowController : NSWindowController
	{
		AirComixServer server;
		#region Constructors

		// Called when created from unmanaged code
		public StatusWindowController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public StatusWindowController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		
		// Call to load from the XIB/NIB file
		public StatusWindowController () : base ("StatusWindow")
		{
			Initialize ();
		}
		
		// Shared initialization code
		void Initialize ()
		{
		}
		#endregion
		
		public void SetServer(AirComixServer server)
		{
			this.server = server;
		}
		
		//strongly typed window accessor
		public new StatusWindow Window {
			get {
				return (StatusWindow)base.Window;
			}
		}

        partial void OKButtonClicked (NSObject sender)
        {
			Close();
			// StopModal ends the RunModalForWindow loop that opened this window; without it, the
			// caller would stay blocked.
			NSApplication.SharedApplication.StopModal();
        }
		
		public override void AwakeFromNib ()
		{
			base.AwakeFromNib();
			RefreshUI();
		}
		
		private async void RefreshUI()
		{
			localIP.StringValue = AirComixServerTool.LocalIPAddress;
			// The remote address lookup is awaited first, so the server fields below are filled
			// only after it completes.
			remoteIP.StringValue = await AirComixServerTool.GetRemoteIPAddress();
			// Before the server has started, the start time reads "Not yet".
			started.StringValue = server.Started ? server.StartedTime.ToString() : "Not yet";
			age.StringValue = string.Format("{0:0.00} Hours", server.ElapsedHours);
			totalPages.StringValue = server.TotalPages + " Pages";
			pagePerHour.StringValue = string.Format("{0:0.00} Pages", server.PagePerHour);
			totalBytes.StringValue = string.Format("{0:0.00}M", server.TotalMega);
			bytesPerHour.StringValue = string.Format("{0:0.00}M", server.MegaPerHour);
		}
	}
}
