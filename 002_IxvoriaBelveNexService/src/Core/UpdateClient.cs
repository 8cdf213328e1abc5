/*
 * Turns an account into HTTP GET queries on the configured update server and reports the result
 * through events rather than return values. UpdateRecords sends an update for the account's
 * records, or falls back to a records request when there are none. Request runs the call on a
 * thread-pool thread, so every event fires on that thread. HandleReply parses the "key=value"
 * lines, writes the serial and the record list back into the shared Account, and ends with one
 * completion event unless the reply held an error line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

namespace Ixvoria.BelveNex.Core
{
	/// <summary>
	/// Sends an account's requests to the update server on a thread-pool thread and raises an event
	/// for each line of the reply.
	/// </summary>
	public class UpdateClient
	{
		private const int RequestTimeout = 30000;
		private Account account;

		public event EventHandler UpdateComplete;
		public event EventHandler RecordsRequestComplete;
		public event EventHandler NoRecordsToUpdate;
		public event EventHandler RequestTimedOut;
		public event IpReceivedHandler IpReceived;
		public event SerialChangedHandler SerialChanged;
		public event ErrorHandler ErrorCodeReceived;
		public event ErrorHandler ErrorTextReceived;

		public UpdateClient(Account account)
		{
			this.account = account;
		}

		public void UpdateRecords()
		{
			// With no records, no update is sent: the caller gets NoRecordsToUpdate and then
			// RecordsRequestComplete once the list has been fetched.
			if (account.Records.Count == 0)
			{
				Raise(NoRecordsToUpdate);
				RetrieveRecords();
				return;
			}
			Request("update?", "&records=" + Uri.EscapeDataString(string.Join(",", account.Records)), true);
		}

		public void RetrieveRecords()
		{
			Request("records?", "", false);
		}

		private void Request(string path, string parameters, bool update)
		{
			// The query is built now on the caller's thread, but ServerUrl is read later on the
			// pool thread, so a URL change in between applies to this request.
			string query = path + "username=" + Uri.EscapeDataString(account.Username) + "&password=" + Uri.EscapeDataString(account.Password) + parameters;
			ThreadPool.QueueUserWorkItem(delegate
			{
				string reply;
				try
				{
					HttpWebRequest request = (HttpWebRequest)WebRequest.Create(AppConfiguration.Instance.ServerUrl + query);
					request.Timeout = RequestTimeout;
					using (WebResponse response = request.GetResponse())
					using (StreamReader reader = new StreamReader(response.GetResponseStream()))
					{
						reply = reader.ReadToEnd();
					}
				}
				catch (WebException e) when (e.Status == WebExceptionStatus.Timeout)
				{
					// Only a timeout raises RequestTimedOut. Any other failure, such as a refused
					// connection, becomes ErrorTextReceived with the exception message, and no
					// completion event follows.
					Raise(RequestTimedOut);
					return;
				}
				catch (Exception e)
				{
					RaiseError(ErrorTextReceived, e.Message);
					return;
				}
				HandleReply(reply, update);
			});
		}

		private void HandleReply(string reply, bool update)
		{
			bool failed = false;
			List<string> records = new List<string>();
			foreach (string line in reply.Split('\n'))
			{
				// Splitting into at most two parts keeps any '=' inside the value. Trim drops a
				// trailing '\r', and lines without '=' are skipped.
				string[] pair = line.Trim().Split(new char[] { '=' }, 2);
				if (pair.Length < 2)
				{
					continue;
				}
				switch (pair[0])
				{
					case "ip":
						if (IpReceived != null)
						{
							IpReceived(this, new IpReceivedEventArgs { IP = pair[1] });
						}
						break;
					case "serial":
						int serial = int.Parse(pair[1]);
						if (serial != account.Serial)
						{
							account.Serial = serial;
							// The new serial is stored for both kinds of request, but only an
							// update reports it.
							if (update && SerialChanged != null)
							{
								SerialChanged(this, new SerialChangedEventArgs { Serial = serial });
							}
						}
						break;
					case "record":
						records.Add(pair[1]);
						break;
					case "error":
						failed = true;
						RaiseError(ErrorCodeReceived, pair[1]);
						break;
					case "text":
						RaiseError(ErrorTextReceived, pair[1]);
						break;
				}
			}
			// When an error line was seen, the handlers still get every line of the reply, but no
			// completion event fires and the records stay as they were.
			if (failed)
			{
				return;
			}
			if (!update)
			{
				// A records reply replaces the list outright. If it has no record lines, the list
				// becomes empty.
				account.Records = records;
			}
			Raise(update ? UpdateComplete : RecordsRequestComplete);
		}

		private void Raise(EventHandler handler)
		{
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}

		private void RaiseError(ErrorHandler handler, string error)
		{
			if (handler != null)
			{
				handler(this, new ErrorEventArgs { Error = error });
			}
		}
	}
}
