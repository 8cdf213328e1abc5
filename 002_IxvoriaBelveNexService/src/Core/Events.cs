/*
 * Delegates and argument types for the events in this namespace: IpAddressWatcher reports a new
 * local address, and UpdateClient reports the IP the server names, a changed serial, and an error
 * code or error text.
 */
using System;

namespace Ixvoria.BelveNex.Core
{
	public delegate void AddressInfoHandler(object sender, AddressInfoEventArgs e);
	public delegate void IpReceivedHandler(object sender, IpReceivedEventArgs e);
	public delegate void SerialChangedHandler(object sender, SerialChangedEventArgs e);
	public delegate void ErrorHandler(object sender, ErrorEventArgs e);

	public class AddressInfoEventArgs : EventArgs
	{
		public string Address;
	}

	public class IpReceivedEventArgs : EventArgs
	{
		public string IP;
	}

	public class SerialChangedEventArgs : EventArgs
	{
		public int Serial;
	}

	public class ErrorEventArgs : EventArgs
	{
		public string Error;
	}
}
