/*
 * Runs as a Windows service that watches for IP address changes and, on each change, starts a
 * record update for every configured account, logging progress to the Application event log. When
 * started with any command-line argument, Main uses a transacted installer to install or uninstall
 * instead of running the service. Update client events write back to the shared AppConfiguration
 * singleton through SaveAccountsFile. A serial change also triggers a record retrieval. Stop,
 * pause and shutdown stop the one watcher instance, and continue restarts it.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.ServiceProcess;
using System.Timers;
using Ixvoria.BelveNex.Core;

namespace Ixvoria.BelveNex.Service
{
	/// <summary>
	/// Runs as the BelveNex service when started without arguments; with arguments it installs or
	/// uninstalls itself.
	/// </summary>
	public class BelveNexService : ServiceBase
	{
		private System.ComponentModel.Container components = null;
		private System.Diagnostics.EventLog eventLog;
		/// <summary>
		/// One watcher lives for the whole service lifetime, so pause and continue stop and start
		/// the same instance with its handler still attached.
		/// </summary>
		private IpAddressWatcher ipWatcher = new IpAddressWatcher();
		private Timer timer = new Timer();

		public BelveNexService()
		{
			InitializeComponent();
			eventLog = new System.Diagnostics.EventLog("Application");
			eventLog.Source = "BelveNex";
			CanStop = true;
			CanPauseAndContinue = true;
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.ServiceName = "BelveNex";
		}

		static void Main(string[] args)
		{
			// Any argument selects installer mode, and the method returns without running the
			// service. A first argument other than "install" or "uninstall" does nothing but
			// return.
			if (args.Length > 0)
			{
				EventLog eventLog = new System.Diagnostics.EventLog("Application");
				eventLog.Source = "BelveNex";
				TransactedInstaller ti = new TransactedInstaller();
				try
				{
					// The command-line arguments are passed both to the assembly installer and to
					// the install context as installer options.
					AssemblyInstaller ai = new AssemblyInstaller(
						"WinIPservice.exe", args);

					ti.Installers.Add(ai);
					InstallContext ctx = new InstallContext("install.log", args);
					ti.Context = ctx;
					if (args[0].Equals("install"))
					{
						eventLog.WriteEntry("Installing BelveNex service");
						ti.Install(new Hashtable());
					}
					else if (args[0].Equals("uninstall"))
					{
						eventLog.WriteEntry("Uninstalling BelveNex service");
						ti.Uninstall(null);
					}
				}
				catch (Exception e)
				{
					// Only the exception message is logged, and the process then returns normally.
					eventLog.WriteEntry(e.Message);
				}
				return;
			}

			ServiceBase[] servicesToRun = new ServiceBase[] { new BelveNexService() };
			ServiceBase.Run(servicesToRun);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		protected override void OnStart(string[] args)
		{
			eventLog.WriteEntry("Starting service", EventLogEntryType.Information);

			// Only a missing configuration file is caught. In that case the watcher is neither
			// configured nor started, and the service stays running but idle. Other exceptions
			// propagate out of OnStart.
			try
			{
				AppConfiguration.Instance.Load();
			}
			catch (System.IO.FileNotFoundException e)
			{
				eventLog.WriteEntry("Could not read application configuration. " + e.Message, EventLogEntryType.Error);
				return;
			}

			ipWatcher.CheckInterval = 120;
			// The handler is attached before Start so that a change reported as soon as the
			// watcher starts is not missed.
			ipWatcher.AddressChanged += new AddressInfoHandler(ipWatcher_AddressChanged);
			ipWatcher.Start();
		}

		protected override void OnStop()
		{
			eventLog.WriteEntry("Stopping service", EventLogEntryType.Information);
			ipWatcher.Stop();
		}

		protected override void OnPause()
		{
			eventLog.WriteEntry("Pausing service", EventLogEntryType.Information);
			ipWatcher.Stop();
		}

		protected override void OnContinue()
		{
			eventLog.WriteEntry("Resuming service", EventLogEntryType.Information);
			ipWatcher.Start();
		}

		protected override void OnShutdown()
		{
			eventLog.WriteEntry("Shutting down service", EventLogEntryType.Information);
			ipWatcher.Stop();
		}

		protected override void OnCustomCommand(int command)
		{
			base.OnCustomCommand(command);
		}

		private void ipWatcher_AddressChanged(object sender, AddressInfoEventArgs e)
		{
			eventLog.WriteEntry("IP change detected (" + e.Address + ")", EventLogEntryType.Information);

			// Update all accounts
			foreach (Account account in AppConfiguration.Instance.Accounts)
			{
				eventLog.WriteEntry("Updating records for account " + account.Username, EventLogEntryType.Information);
				UpdateClient client = new UpdateClient(account);
				client.UpdateComplete += new EventHandler(client_UpdateComplete);
				client.RecordsRequestComplete += new EventHandler(client_RecordsRequestComplete);
				client.IpReceived += new IpReceivedHandler(client_IpReceived);
				client.SerialChanged += new SerialChangedHandler(client_SerialChanged);
				client.NoRecordsToUpdate += new EventHandler(client_NoRecordsToUpdate);
				client.ErrorCodeReceived += new ErrorHandler(client_ErrorCodeReceived);
				client.ErrorTextReceived += new ErrorHandler(client_ErrorTextReceived);
				client.RequestTimedOut += new EventHandler(client_RequestTimedOut);
				client.UpdateRecords();
			}
		}

		private void client_UpdateComplete(object sender, EventArgs e)
		{
			eventLog.WriteEntry("Update complete", EventLogEntryType.Information);
		}

		private void client_RecordsRequestComplete(object sender, EventArgs e)
		{
			// Saved here so that data written during the records request is persisted before
			// completion is logged.
			SaveAccountsFile();
			eventLog.WriteEntry("Records request complete", EventLogEntryType.Information);
		}

		private void client_IpReceived(object sender, IpReceivedEventArgs e)
		{
			// Save the IP for future reference			
			AppConfiguration.Instance.LastIP = e.IP;
			SaveAccountsFile();

			eventLog.WriteEntry("External IP address received: " + e.IP, EventLogEntryType.Information);
		}

		private void client_SerialChanged(object sender, SerialChangedEventArgs e)
		{
			// The new serial is saved before RetrieveRecords is called. The retrieval's completion
			// comes back through client_RecordsRequestComplete, which saves again.
			SaveAccountsFile();

			// The type check keeps a non-UpdateClient sender from reaching the cast. For such a
			// sender, the configuration is still saved and the message logged, but nothing is
			// retrieved.
			if (sender is UpdateClient)
			{
				UpdateClient client = (UpdateClient)sender;
				client.RetrieveRecords();
			}

			eventLog.WriteEntry("Account serial changed. Retrieving record list.", EventLogEntryType.Information);
		}

		private void client_NoRecordsToUpdate(object sender, EventArgs e)
		{
			eventLog.WriteEntry("No records to update. Requesting record list.", EventLogEntryType.Information);
		}

		private void client_ErrorCodeReceived(object sender, ErrorEventArgs e)
		{
			eventLog.WriteEntry("Error code received: " + e.Error, EventLogEntryType.Error);
		}

		private void client_ErrorTextReceived(object sender, ErrorEventArgs e)
		{
			eventLog.WriteEntry(e.Error, EventLogEntryType.Error);
		}

		private void client_RequestTimedOut(object sender, EventArgs e)
		{
			eventLog.WriteEntry("Request timed out", EventLogEntryType.Information);
		}

		private void SaveAccountsFile()
		{
			// Save failures are logged instead of rethrown, so a read-only configuration file does
			// not break the client event handlers.
			try
			{
				// Save the serial and the last known IP data
				AppConfiguration.Instance.Save();
			}

			catch (Exception e)
			{
				eventLog.WriteEntry("BelveNex is unable to save the configuration file. Please make sure your account has write access to " +
					AppConfiguration.Instance.FileName + ".\n\n" + e.Message,
					EventLogEntryType.Error);
			}
		}
	}
}
