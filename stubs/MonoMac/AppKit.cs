// Stand-in for MonoMac.AppKit (Cocoa for Mono, macOS only): just the types and members that
// ELDERONetworkServer calls. It plays Cocoa's part on a terminal: windows load from
// <nibName>.xib beside the program, standard input gives commands a line each, and each window
// is printed after a command acts on it (the README lists the commands).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using MonoMac.Foundation;

namespace MonoMac.AppKit
{
	public enum NSCellStateValue { Mixed = -1, Off = 0, On = 1 }

	public class NSControl : NSObject
	{
		internal string Outlet, Action;
		public bool Enabled { get; set; } = true;
		internal virtual string Value { get { return ""; } }
	}

	public class NSButton : NSControl
	{
		internal bool Checkbox;
		public string Title { get; set; }
		public NSCellStateValue State { get; set; }
		internal override string Value { get { return Checkbox ? Title + " [" + State + "]" : Title; } }
	}

	public class NSTextField : NSControl
	{
		public string StringValue { get; set; } = "";
		public bool Editable { get; set; }
		public event EventHandler Changed;
		/// <summary>
		/// Always true and moves no focus, where Cocoa's becomeFirstResponder answers whether the
		/// field actually took keyboard focus.
		/// </summary>
		public bool BecomeFirstResponder () { return true; }

		internal void Type (string text)
		{
			if (!Editable) return;
			StringValue = text;
			Changed?.Invoke (this, EventArgs.Empty);
		}

		internal override string Value { get { return StringValue + (Editable ? " (editable)" : ""); } }
	}

	public class NSSecureTextField : NSTextField
	{
	}

	public class NSTableColumn : NSObject
	{
	}

	public class NSTableViewDataSource : NSObject
	{
		public virtual int GetRowCount (NSTableView tableView) { return 0; }
		public virtual NSObject GetObjectValue (NSTableView tableView, NSTableColumn tableColumn, int row) { return null; }
	}

	public class NSTableView : NSControl
	{
		public NSTableViewDataSource DataSource { get; set; }
		public int SelectedRow { get; internal set; } = -1;
		int RowCount { get { return DataSource == null ? 0 : DataSource.GetRowCount (this); } }

		public void ReloadData ()
		{
			if (SelectedRow >= RowCount) SelectedRow = -1;
		}

		internal override string Value {
			get {
				var rows = Enumerable.Range (0, RowCount).Select (row => DataSource.GetObjectValue (this, null, row));
				return "[" + string.Join (" | ", rows) + "] selected row " + SelectedRow;
			}
		}
	}

	public class NSWindow : NSObject
	{
		internal string Name;
		internal NSWindowController Owner;
		internal List<NSControl> Controls = new List<NSControl> ();

		/// <summary>
		/// Both constructors ignore their argument and make no native window, whereas in Cocoa they
		/// wrap or decode a real window.
		/// </summary>
		public NSWindow (IntPtr handle) { }
		public NSWindow (NSCoder coder) { }

		public void MakeKeyAndOrderFront (NSObject sender)
		{
			NSApplication.SharedApplication.keyWindow = this;
			Print ();
		}

		internal void Print ()
		{
			var lines = Controls.Select (c => string.Format ("{0}: {1}{2}{3}", c.Outlet ?? "button", c.Value,
				c.Enabled ? "" : " (disabled)", c.Action == null ? "" : " -> " + c.Action));
			Console.WriteLine ("== {0} ==\n{1}", Name, string.Join ("\n", lines));
		}

		// "Selector:" clicks the control with that action; "outlet text" types into a field or
		// selects a table row.
		internal void Perform (string line)
		{
			var control = Controls.FirstOrDefault (c => c.Action == line);
			if (control != null) {
				if (!control.Enabled) return;
				var button = control as NSButton;
				if (button != null && button.Checkbox)
					button.State = button.State == NSCellStateValue.On ? NSCellStateValue.Off : NSCellStateValue.On;
				var action = Owner.GetType ().GetMethods (BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
					.First (m => m.GetCustomAttribute<ActionAttribute> ()?.Selector == line);
				action.Invoke (Owner, new object [] { control });
				return;
			}
			var words = line.Split (new [] { ' ' }, 2);
			var target = Controls.FirstOrDefault (c => c.Outlet == words [0]);
			var text = words.Length > 1 ? words [1] : "";
			if (target is NSTableView)
				((NSTableView)target).SelectedRow = int.Parse (text);
			else if (target is NSTextField)
				((NSTextField)target).Type (text);
		}
	}

	public class NSWindowController : NSObject
	{
		readonly string nibName;
		NSWindow window;

		public NSWindowController (IntPtr handle) { }
		public NSWindowController (NSCoder coder) { }
		public NSWindowController (string windowNibName) { nibName = windowNibName; }

		public NSWindow Window {
			get {
				if (window == null && nibName != null) LoadWindow ();
				return window;
			}
		}

		public virtual void AwakeFromNib () { }

		/// <summary>
		/// Does nothing here, so the window stays key and keeps being printed, whereas Cocoa's
		/// close takes the controller's window off the screen.
		/// </summary>
		public void Close () { }

		// Makes the window and its controls from the xib, sets this controller's outlets, then
		// calls AwakeFromNib, as Cocoa does when the window is first asked for.
		void LoadWindow ()
		{
			var doc = XDocument.Load (Path.Combine (AppContext.BaseDirectory, nibName + ".xib"));
			var owner = doc.Descendants ("customObject").First (e => (string)e.Attribute ("id") == "-2");
			var outlets = owner.Descendants ("outlet").ToDictionary (e => (string)e.Attribute ("destination"), e => (string)e.Attribute ("property"));
			var xwindow = doc.Descendants ("window").First ();
			var name = (string)xwindow.Attribute ("customClass");
			var type = GetType ().Assembly.GetTypes ().First (t => t.GetCustomAttribute<RegisterAttribute> (false)?.Name == name);
			window = (NSWindow)Activator.CreateInstance (type, IntPtr.Zero);
			window.Name = name;
			window.Owner = this;
			foreach (var e in xwindow.Descendants ()) {
				var cell = e.Elements ().FirstOrDefault (c => (string)c.Attribute ("key") == "cell");
				NSControl control;
				switch (e.Name.LocalName) {
				case "button":
					control = new NSButton {
						Title = (string)cell.Attribute ("title"),
						Checkbox = (string)cell.Attribute ("type") == "check",
						State = (string)cell.Attribute ("state") == "on" ? NSCellStateValue.On : NSCellStateValue.Off
					};
					break;
				case "textField":
				case "secureTextField":
					var field = e.Name.LocalName == "textField" ? new NSTextField () : new NSSecureTextField ();
					field.StringValue = (string)cell.Attribute ("title") ?? "";
					field.Editable = (string)cell.Attribute ("editable") == "YES";
					control = field;
					break;
				case "tableView":
					control = new NSTableView ();
					break;
				default:
					continue;
				}
				control.Action = (string)e.Element ("connections")?.Element ("action")?.Attribute ("selector");
				string outlet;
				if (outlets.TryGetValue ((string)e.Attribute ("id"), out outlet)) {
					control.Outlet = outlet;
					GetType ().GetProperty (outlet, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue (this, control);
				}
				window.Controls.Add (control);
			}
			AwakeFromNib ();
		}
	}

	public class NSApplicationDelegate : NSObject
	{
		public virtual void FinishedLaunching (NSObject notification) { }
		public virtual bool ApplicationShouldHandleReopen (NSApplication sender, bool hasVisibleWindows) { return false; }
	}

	public class NSApplication : NSObject
	{
		public static NSApplication SharedApplication { get; } = new NSApplication ();
		internal NSWindow keyWindow;
		NSApplicationDelegate applicationDelegate;
		bool stopModal;

		/// <summary>
		/// Empty here, unlike MonoMac, where Init prepares the native runtime and must run before
		/// other AppKit use.
		/// </summary>
		public static void Init () { }

		public static void Main (string [] args)
		{
			var type = Assembly.GetEntryAssembly ().GetTypes ().First (t => t.IsSubclassOf (typeof (NSApplicationDelegate)));
			SharedApplication.applicationDelegate = (NSApplicationDelegate)Activator.CreateInstance (type);
			SharedApplication.applicationDelegate.FinishedLaunching (SharedApplication);
			SharedApplication.Run (null);
		}

		// Reads commands until standard input ends, or until StopModal when a modal window runs.
		void Run (NSWindow modal)
		{
			string line;
			while (!stopModal && (line = Console.ReadLine ()) != null) {
				if (line == "reopen") {
					applicationDelegate.ApplicationShouldHandleReopen (this, false);
					continue;
				}
				var window = modal ?? keyWindow;
				if (line.Length > 0) window.Perform (line);
				if (!stopModal) window.Print ();
			}
			stopModal = false;
		}

		public int RunModalForWindow (NSWindow window)
		{
			window.Print ();
			Run (window);
			// Always 0, where Cocoa returns the response that ended the modal session, such as the
			// stop code after stopModal.
			return 0;
		}

		public void StopModal ()
		{
			stopModal = true;
		}
	}

	public class NSAlert : NSObject
	{
		public string MessageText { get; set; }
		public string InformativeText { get; set; }

		/// <summary>
		/// Prints both texts and returns 1000 at once without waiting for a click, where Cocoa
		/// shows a dialog and returns the code of the button pressed, 1000 being the first.
		/// </summary>
		public int RunModal ()
		{
			Console.WriteLine ("{0}: {1}", MessageText, InformativeText);
			return 1000;
		}
	}

	public class NSOpenPanel : NSObject
	{
		public static NSOpenPanel OpenPanel { get { return new NSOpenPanel (); } }
		public bool CanChooseFiles { get; set; }
		public bool CanChooseDirectories { get; set; }
		public bool AllowsMultipleSelection { get; set; }
		public NSUrl Url { get; private set; }
		public NSUrl DirectoryUrl { get; private set; }

		// The chosen folder is the next input line; an empty one cancels. As in Cocoa, Url is the
		// chosen item and DirectoryUrl the folder the panel shows, which holds it.
		public int RunModal ()
		{
			Console.WriteLine ("Choose a folder:");
			var path = Console.ReadLine ();
			if (string.IsNullOrEmpty (path)) return 0;
			Url = new NSUrl (path);
			DirectoryUrl = new NSUrl (Path.GetDirectoryName (path));
			return 1;
		}
	}
}
