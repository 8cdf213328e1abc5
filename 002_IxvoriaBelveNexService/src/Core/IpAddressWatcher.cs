using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Timers;

namespace Ixvoria.BelveNex.Core
{
	/// <summary>
	/// Checks the machine's IPv4 address every CheckInterval seconds and raises AddressChanged when it
	/// differs from the last one seen; the first check always raises.
	/// </summary>
	public class IpAddressWatcher
	{
		private Timer timer = new Timer();
		private bool checkedOnce;
		private string lastAddress;

		public int CheckInterval;
		public event AddressInfoHandler AddressChanged;

		public IpAddressWatcher()
		{
			timer.Elapsed += delegate { CheckAddress(); };
		}

		public void Start()
		{
			timer.Interval = CheckInterval * 1000;
			timer.Start();
		}

		public void Stop()
		{
			timer.Stop();
		}

		private void CheckAddress()
		{
			string address = NetworkInterface.GetAllNetworkInterfaces()
				.Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
				.SelectMany(n => n.GetIPProperties().UnicastAddresses)
				.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
				.Select(a => a.Address.ToString()).FirstOrDefault();
			if (checkedOnce && address == lastAddress)
			{
				return;
			}
			checkedOnce = true;
			lastAddress = address;
			if (AddressChanged != null)
			{
				AddressChanged(this, new AddressInfoEventArgs { Address = address });
			}
		}
	}
}
