/*
 * Runs the update-server stub as a child process, shared by one test class, and drives the service
 * code against it. The tests share the static AppConfiguration.Instance and its accounts.xml, so
 * the constructor resets ServerUrl before each test, because one theory case points it at a dead
 * port. One test reaches BelveNexService's private address handler through reflection. The watcher
 * tests check only how many times the timer raises its event.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Ixvoria.BelveNex.Core;
using Ixvoria.BelveNex.Service;
using Xunit;

namespace BelveNex.Tests
{
    /// <summary>Runs the update-server stub on 127.0.0.1:18245 with two accounts, and keeps what it prints.</summary>
    public class UpdateServer : IDisposable
    {
        public const string Url = "http://127.0.0.1:18245/";
        public readonly List<string> Output = new List<string>();
        private readonly Process process;

        public UpdateServer()
        {
            string accounts = Path.GetTempFileName();
            // Server side: alice owns "home" with serial 5, and bob owns "office" and "lab" with
            // serial 3.
            File.WriteAllText(accounts, "alice pw1 5 home\nbob pw2 3 office lab\n");
            process = new Process { StartInfo = new ProcessStartInfo("mono", "UpdateServer.exe " + Url + " " + accounts)
                { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory } };
            process.OutputDataReceived += (s, e) => { lock (Output) Output.Add(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            // This waits up to 50 × 100 ms. Any HTTP answer counts, even the badauth reply this
            // query gets without credentials. If the server never answers, the constructor returns
            // anyway.
            for (int i = 0; i < 50; i++)
            {
                try
                {
                    new WebClient().DownloadString(Url + "records");
                    return;
                }
                catch (WebException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            process.Kill();
        }
    }

    public class ServiceTests : IClassFixture<UpdateServer>
    {
        private readonly UpdateServer server;

        public ServiceTests(UpdateServer server)
        {
            this.server = server;
            AppConfiguration.Instance.ServerUrl = UpdateServer.Url;
        }

        private static Account NewAccount(string username, string password, int serial, params string[] records)
        {
            return new Account { Username = username, Password = password, Serial = serial, Records = records.ToList() };
        }

        [Fact]
        public void AddressChangeUpdatesEveryAccountAndSavesTheConfiguration()
        {
            // Alice's local serial 4 is behind the server's 5, so her update should change it. Bob
            // has no records, so his update turns into a records request.
            AppConfiguration.Instance.Accounts = new List<Account> { NewAccount("alice", "pw1", 4, "home"), NewAccount("bob", "pw2", 3) };
            AppConfiguration.Instance.Save();
            AppConfiguration.Instance.Load();
            typeof(BelveNexService).GetMethod("ipWatcher_AddressChanged", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(new BelveNexService(), new object[] { null, new AddressInfoEventArgs { Address = "192.0.2.7" } });

            // Polls up to 100 × 100 ms for alice's new serial to reach the file. The extra 500 ms
            // after it gives bob's records reply time to be saved too.
            for (int i = 0; i < 100 && !File.ReadAllText(AppConfiguration.Instance.FileName).Contains("<Serial>5</Serial>"); i++)
            {
                Thread.Sleep(100);
            }
            Thread.Sleep(500);
            AppConfiguration.Instance.Load();
            Assert.Equal("127.0.0.1", AppConfiguration.Instance.LastIP);
            Assert.Equal(new[] { 5, 3 }, AppConfiguration.Instance.Accounts.Select(a => a.Serial));
            Assert.Equal(new[] { "home", "office,lab" }, AppConfiguration.Instance.Accounts.Select(a => string.Join(",", a.Records)));
            lock (server.Output)
            {
                // Only alice's update shows up here: the server prints lines for updates only, and
                // bob's request was a records request.
                Assert.Equal(new[] { "alice home 127.0.0.1" }, server.Output);
            }
        }

        [Theory]
        [InlineData(UpdateServer.Url, "alice", "wrong", "home", "error=badauth text", "home")]
        [InlineData(UpdateServer.Url, "alice", "pw1", "home,garage", "error=nohost text", "home,garage")]
        [InlineData(UpdateServer.Url, "bob", "pw2", "", "norecords records", "office,lab")]
        [InlineData("http://127.0.0.1:1/", "bob", "pw2", "office", "text", "office")]
        public void UpdateClientRaisesTheEventsOfTheReply(string url, string username, string password, string records, string events, string recordsAfter)
        {
            AppConfiguration.Instance.ServerUrl = url;
            // Serial 0 never matches the server's value, and an empty records string gives an
            // empty list, which is the NoRecordsToUpdate case.
            Account account = NewAccount(username, password, 0, records.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            var raised = new List<string>();
            var done = new ManualResetEvent(false);
            var client = new UpdateClient(account);
            client.NoRecordsToUpdate += (s, e) => raised.Add("norecords");
            client.ErrorCodeReceived += (s, e) => raised.Add("error=" + e.Error);
            // The wait ends on error text or on a completion. The server writes "error=" before
            // "text=", so those cases read "error=... text". Port 1 refuses the connection, which
            // gives "text" alone.
            client.ErrorTextReceived += (s, e) => { raised.Add("text"); done.Set(); };
            client.RecordsRequestComplete += (s, e) => { raised.Add("records"); done.Set(); };
            client.UpdateComplete += (s, e) => { raised.Add("update"); done.Set(); };
            client.UpdateRecords();

            Assert.True(done.WaitOne(10000));
            Assert.Equal(events, string.Join(" ", raised));
            Assert.Equal(recordsAfter, string.Join(",", account.Records));
        }

        [Fact]
        public void LoadingAMissingConfigurationFileThrows()
        {
            // With accounts.xml gone, File.OpenRead in Load throws, and the Instance fields keep
            // their values.
            File.Delete(AppConfiguration.Instance.FileName);
            Assert.Throws<FileNotFoundException>(() => AppConfiguration.Instance.Load());
        }
    }

    public class IpAddressWatcherTests
    {
        [Fact]
        public void RaisesAddressChangedOnceForAnUnchangedAddress()
        {
            int raised = 0;
            // CheckInterval 1 makes a 1000 ms timer. In 2.5 s it ticks twice: the first tick
            // raises and the second finds the same address.
            var watcher = new IpAddressWatcher { CheckInterval = 1 };
            watcher.AddressChanged += (s, e) => Interlocked.Increment(ref raised);
            watcher.Start();
            Thread.Sleep(2500);
            watcher.Stop();
            // Stop and Start keep checkedOnce and lastAddress, so the tick after the restart
            // raises nothing. The count of 1 holds only if the machine's address stays the same
            // during the test.
            watcher.Start();
            Thread.Sleep(1500);
            watcher.Stop();
            Assert.Equal(1, raised);
        }
    }
}
