using MonoMac.Foundation;

namespace ELDERO.Network.Server
{
	partial class StatusWindowController
	{
		[Outlet]
		MonoMac.AppKit.NSTextField age { get; set; }

		[Outlet]
		MonoMac.AppKit.NSTextField bytesPerHour { get; set; }

		[Outlet]
		MonoMac.AppKit.NSTextField localIP { get; set; }

		[Outlet]
		MonoMac.AppKit.NSTextField pagePerHour { get; set; }

		[Outlet]
		MonoMac.AppKit.NSTextField remoteIP { get; set; }

		[Outlet]
		MonoMac.AppKit.NSTextField started { get; set; }

		[Outlet]
		MonoMac.AppKit.NSTextField totalBytes { get; set; }

		[Outlet]
		MonoMac.AppKit.NSTextField totalPages { get; set; }

		[Action ("OKButtonClicked:")]
		partial void OKButtonClicked (MonoMac.Foundation.NSObject sender);
		
		void ReleaseDesignerOutlets ()
		{
			if (remoteIP != null) {
				remoteIP.Dispose ();
				remoteIP = null;
			}

			if (localIP != null) {
				localIP.Dispose ();
				localIP = null;
			}

			if (started != null) {
				started.Dispose ();
				started = null;
			}

			if (age != null) {
				age.Dispose ();
				age = null;
			}

			if (totalPages != null) {
				totalPages.Dispose ();
				totalPages = null;
			}

			if (pagePerHour != null) {
				pagePerHour.Dispose ();
				pagePerHour = null;
			}

			if (totalBytes != null) {
				totalBytes.Dispose ();
				totalBytes = null;
			}

			if (bytesPerHour != null) {
				bytesPerHour.Dispose ();
				bytesPerHour = null;
			}
		}
	}

	partial class StatusWindow
	{
		void ReleaseDesignerOutlets ()
		{
		}
	}
}
