// Stand-in for MonoMac.Foundation (Cocoa for Mono, macOS only): just the types and members that
// ELDERONetworkServer calls.
using System;

namespace MonoMac.Foundation
{
	[AttributeUsage (AttributeTargets.Class)]
	public class RegisterAttribute : Attribute
	{
		public RegisterAttribute (string name) { Name = name; }
		public string Name { get; }
	}

	public class ExportAttribute : Attribute
	{
		public ExportAttribute (string selector) { Selector = selector; }
		public string Selector { get; }
	}

	public class OutletAttribute : Attribute
	{
	}

	public class ActionAttribute : ExportAttribute
	{
		public ActionAttribute (string selector) : base (selector) { }
	}

	public class NSObject : IDisposable
	{
		/// <summary>
		/// Releases nothing here, unlike MonoMac, where Dispose releases the underlying native
		/// object.
		/// </summary>
		public virtual void Dispose ()
		{
		}
	}

	public class NSCoder : NSObject
	{
	}

	public class NSString : NSObject
	{
		readonly string value;
		public NSString (string value) { this.value = value; }
		public override string ToString () { return value; }
	}

	public class NSUrl : NSObject
	{
		public NSUrl (string path) { Path = path; }
		public string Path { get; }
	}
}
