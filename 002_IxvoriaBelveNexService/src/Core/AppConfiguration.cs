using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Ixvoria.BelveNex.Core
{
	/// <summary>
	/// The configuration file accounts.xml in the program's folder: the update server, the last IP
	/// address and the accounts.
	/// </summary>
	public class AppConfiguration
	{
		public static readonly AppConfiguration Instance = new AppConfiguration();
		private static readonly XmlSerializer serializer = new XmlSerializer(typeof(AppConfiguration));

		public string ServerUrl;
		public string LastIP;
		public List<Account> Accounts = new List<Account>();

		public string FileName
		{
			get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.xml"); }
		}

		public void Load()
		{
			using (FileStream stream = File.OpenRead(FileName))
			{
				AppConfiguration loaded = (AppConfiguration)serializer.Deserialize(stream);
				ServerUrl = loaded.ServerUrl;
				LastIP = loaded.LastIP;
				Accounts = loaded.Accounts;
			}
		}

		public void Save()
		{
			// Clients save from several threads; one writes at a time.
			lock (serializer)
			{
				using (FileStream stream = File.Create(FileName))
				{
					serializer.Serialize(stream, this);
				}
			}
		}
	}
}
