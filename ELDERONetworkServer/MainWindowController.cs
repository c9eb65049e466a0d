/*
 * Drives the main window around one AirComixServer, keeping the controls, a folder table and the
 * server in step. AwakeFromNib wires the table's data source and the password handler, starts the
 * server when shared folders exist, then calls RefreshUI to copy server state into the controls.
 * Action handlers change the server first, then update the view through RefreshUI or by mirroring
 * the change into the data source and reloading the table. The folder list is held twice, in the
 * server and in the data source, and both must stay in the same order.
 */
using System;
using System.Collections.Generic;
using MonoMac.AppKit;
using MonoMac.Foundation;

namespace ELDERO.Network.Server
{
	[Register ("MainWindowController")]
	public partial class MainWindowController : NSWindowController
	{
		/// <summary>
		/// Serves the folder table from its own list of paths, filled once from the server and then
		/// changed only through Add and RemoveAt.
		/// </summary>
		private class RootFolderDataSource : NSTableViewDataSource
		{
			private List<string> items = new List<string>();
			
			public RootFolderDataSource(AirComixServer server)
			{
				items.AddRange(server.SharedFolders);
			}
			
			public override int GetRowCount (NSTableView tableView)
			{
				return items.Count;
			}

			public override NSObject GetObjectValue (NSTableView tableView, NSTableColumn tableColumn, int row)
			{
				return new NSString(items[row]);
			}
			
			public void Add(string item)
			{
				items.Add(item);
			}
			
			public void RemoveAt(int index)
			{
				items.RemoveAt(index);
			}
		}
		
		private RootFolderDataSource rootFolder;
		private AirComixServer server = new AirComixServer();

		#region Constructors

		// Called when created from unmanaged code
		public MainWindowController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public MainWindowController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		
		// Call to load from the XIB/NIB file
		public MainWindowController () : base ("MainWindow")
		{
			Initialize ();
		}
		
		// Shared initialization code
		void Initialize ()
		{
		}

		#endregion

		//strongly typed window accessor
		public new MainWindow Window {
			get {
				return (MainWindow)base.Window;
			}
		}
		
		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();
			
			// Outlets are connected only once the nib has loaded, so the data source and the
			// password handler are wired here rather than in Initialize.
			rootFolder = new RootFolderDataSource(server);
			tableView.DataSource = rootFolder;
			password.Changed += new EventHandler(PasswordChanged);
			
			// With at least one shared folder, the server starts without waiting for a click.
			if(server.SharedFolders.Count > 0)
			{
				StartServer();
			}
			
			RefreshUI();
		}
		
		private void PasswordChanged(object sender, EventArgs e)
		{
			server.Password = password.StringValue;
		}
		
		private void RefreshUI()
		{
			startButton.Title = server.Started ? "Stop" : "Start";
			startLabel.StringValue = server.Started ? "Server Running" : "Server Stopped";
			pinNumber.StringValue = server.DashedPinNumber;
			portNumber.StringValue = server.Port.ToString();
			password.StringValue = server.Password;
			
			if(server.AllowDownload)
			{
				allowDownload.State = NSCellStateValue.On;
			}
			else
			{
				allowDownload.State = NSCellStateValue.Off;
			}
		}
		
		
		partial void StartButtonClicked (NSObject sender)
		{
			if(server.Started)
			{
				StopServer();
			}
			else
			{
				StartServer();
			}
			
			RefreshUI();
		}
		
		private void StopServer()
		{
			if(server.Started)
			{
				server.Stop();
			}
			
			server = new AirComixServer();
		}
		
		private void ShowMessageBox(string text)
		{
			var alert = new NSAlert();
			alert.MessageText = "AirComixServer";
			alert.InformativeText = text;
			alert.RunModal();
		}
		
		partial void PortChangeClicked (MonoMac.Foundation.NSObject sender)
		{
			// One button toggles two modes, told apart only by its title: Change unlocks the
			// field, and Confirm validates the text and applies it.
			if(changeButton.Title == "Change")
			{
				portNumber.Editable = true;
				changeButton.Title = "Confirm";
				portNumber.BecomeFirstResponder();
			}
			else
			{
				ushort port;
				
				// Parsing into ushort rejects non-numeric text and values outside 0–65535: "8080"
				// is applied, while "70000" or an empty field shows the message and leaves the
				// field editable.
				if(ushort.TryParse(portNumber.StringValue,out port))
				{
					server.Port = port;
					
					if(server.Started)
					{
						StopServer();
						StartServer();
					}
					
					portNumber.Editable = false;
					changeButton.Title = "Change";
				}
				else
				{
					ShowMessageBox("Please insert a valid port number.");
				}
			}
		}
		
		partial void AllowDownloadChanged (NSObject sender)
		{
			server.AllowDownload = allowDownload.State == NSCellStateValue.On;
		}
		
		partial void AddFolderClicked (MonoMac.Foundation.NSObject sender)
		{
			var dlg = NSOpenPanel.OpenPanel;
			dlg.CanChooseFiles = false;
			dlg.CanChooseDirectories = true;
			dlg.AllowsMultipleSelection = false;
			
			if(dlg.RunModal() == 1)
			{
				var folder = dlg.Url.Path;
				
				// Duplicate paths are rejected before either list is touched, so the server and
				// the table keep the same length.
				if(server.SharedFolders.Contains(folder))
				{
					ShowMessageBox("This folder already exists in the list.");
					return;
				}
				
				server.AddSharedFolder(folder);
				rootFolder.Add(folder);
				tableView.ReloadData();
			}
		}
		
		private void StartServer()
		{
			if(!server.Started)
			{
				// Start reports failure by returning false, and the message points the user at the
				// port setting.
				if(!server.Start())
				{
					ShowMessageBox("Can not start server. Please try again after change port number.");
				}
			}
		}
		
		private async void TestConnection()
		{
			// Disabling the button keeps a second test from starting while this one awaits.
			testConnectionButton.Enabled = false;
			var alreadyStarted = server.Started;
                
			if(!alreadyStarted)
			{
				StartServer();
			}
			
			// The && short-circuits: if the server did not start, no network test runs and the
			// result counts as failing.
			var working = server.Started && await AirComixServerTool.ConnectionTest(server.Port, server.Password);
			
			if(!working)
			{
				ShowMessageBox("This server can not accept remote access. Please check your firewall or port foward settings for a remote access.");
			}
			else
			{
				ShowMessageBox("OK. Server should be accessible from the internet.");
			}
			
			// A server started only for the test is stopped again, so the running state is left as
			// the user had it.
			if(!alreadyStarted && server.Started)
			{
				StopServer();
			}
			
			testConnectionButton.Enabled = true;
		}
		
		partial void TestConnectionClicked (NSObject sender)
		{
			TestConnection();
		}
		
		partial void RemoveFolderClicked (NSObject sender)
		{
			if(tableView.SelectedRow == -1)
			{
				ShowMessageBox("Please select folder to remove.");
				return;
			}
			
			// The path is looked up by row in the server's list, which relies on that list having
			// the same order as the data source.
			var folder = server.SharedFolders[tableView.SelectedRow];
			server.RemoveSharedFolder(folder);
			rootFolder.RemoveAt(tableView.SelectedRow);
			tableView.ReloadData();
		}
		
        partial void StatusButtonClicked (NSObject sender)
        {
			var window = new StatusWindowController();	
			window.SetServer(server);
			// RunModalForWindow blocks here until the status window's OK handler calls StopModal.
			NSApplication.SharedApplication.RunModalForWindow(window.Window);
        }
	}
}
