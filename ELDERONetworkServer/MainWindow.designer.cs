using MonoMac.Foundation;

namespace ELDERO.Network.Server
{
	partial class MainWindowController
	{
		[Outlet]
		MonoMac.AppKit.NSButton allowDownload { get; set; }

		[Outlet]
		MonoMac.AppKit.NSButton changeButton { get; set; }

		[Outlet]
		MonoMac.AppKit.NSSecureTextField password { get; set; }

		[Outlet]
		MonoMac.AppKit.NSTextField pinNumber { get; set; }

		[Outlet]
		MonoMac.AppKit.NSTextField portNumber { get; set; }

		[Outlet]
		MonoMac.AppKit.NSButton startButton { get; set; }

		[Outlet]
		MonoMac.AppKit.NSTextField startLabel { get; set; }

		[Outlet]
		MonoMac.AppKit.NSTableView tableView { get; set; }

		[Outlet]
		MonoMac.AppKit.NSButton testConnectionButton { get; set; }

		[Action ("StartButtonClicked:")]
		partial void StartButtonClicked (MonoMac.Foundation.NSObject sender);

		[Action ("PortChangeClicked:")]
		partial void PortChangeClicked (MonoMac.Foundation.NSObject sender);

		[Action ("AllowDownloadChanged:")]
		partial void AllowDownloadChanged (MonoMac.Foundation.NSObject sender);

		[Action ("AddFolderClicked:")]
		partial void AddFolderClicked (MonoMac.Foundation.NSObject sender);

		[Action ("TestConnectionClicked:")]
		partial void TestConnectionClicked (MonoMac.Foundation.NSObject sender);

		[Action ("RemoveFolderClicked:")]
		partial void RemoveFolderClicked (MonoMac.Foundation.NSObject sender);

		[Action ("StatusButtonClicked:")]
		partial void StatusButtonClicked (MonoMac.Foundation.NSObject sender);
		
		void ReleaseDesignerOutlets ()
		{
			if (allowDownload != null) {
				allowDownload.Dispose ();
				allowDownload = null;
			}

			if (changeButton != null) {
				changeButton.Dispose ();
				changeButton = null;
			}

			if (password != null) {
				password.Dispose ();
				password = null;
			}

			if (pinNumber != null) {
				pinNumber.Dispose ();
				pinNumber = null;
			}

			if (portNumber != null) {
				portNumber.Dispose ();
				portNumber = null;
			}

			if (startButton != null) {
				startButton.Dispose ();
				startButton = null;
			}

			if (startLabel != null) {
				startLabel.Dispose ();
				startLabel = null;
			}

			if (tableView != null) {
				tableView.Dispose ();
				tableView = null;
			}

			if (testConnectionButton != null) {
				testConnectionButton.Dispose ();
				testConnectionButton = null;
			}
		}
	}

	partial class MainWindow
	{
		void ReleaseDesignerOutlets ()
		{
		}
	}
}
