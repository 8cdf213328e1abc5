using System.Collections.Generic;

namespace Ixvoria.BelveNex.Core
{
	/// <summary>
	/// A dynamic-DNS account and the names of the records to update for it.
	/// </summary>
	public class Account
	{
		public string Username;
		public string Password;
		public int Serial;
		public List<string> Records = new List<string>();
	}
}
