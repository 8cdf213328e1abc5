using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LumiSoft.Net;
using LumiSoft.Net.STUN.Client;
using Xunit;

namespace BelveNex.Tests
{
    /// <summary>Starts coturn on 127.0.0.1:3478 when no STUN server answers there.</summary>
    public class StunServer : IDisposable
    {
        private readonly Process process;

        public StunServer()
        {
            if (Answers())
            {
                return;
            }
            process = Process.Start(new ProcessStartInfo("turnserver", "-n -S -L 127.0.0.1 -p 3478 --no-tls --no-dtls --no-cli --no-stdout-log") { UseShellExecute = false });
            // Each failed probe costs about 2 s of STUN retries on top of the 200 ms sleep, so
            // startup can take about 11 s before the tests go ahead regardless.
            for (int i = 0; i < 5 && !Answers(); i++)
            {
                Thread.Sleep(200);
            }
        }

        private static bool Answers()
        {
            using (var socket = Net_Utils.CreateSocket(new IPEndPoint(IPAddress.Any, 0), ProtocolType.Udp))
            {
                // Query gives a null public end point when no matching answer arrives within its
                // four half-second polls.
                return STUN_Client.Query("127.0.0.1", 3478, socket).PublicEndPoint != null;
            }
        }

        public void Dispose()
        {
            if (process != null)
            {
                process.Kill();
            }
        }
    }

    public class StunCheckTests : IClassFixture<StunServer>
    {
        private static int Run(out string output, params string[] args)
        {
            var writer = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(writer);
            try
            {
                return (int)typeof(ExitCodes).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                // The console is restored in finally, so an exception from the program still
                // leaves later tests writing to the real console.
                Console.SetOut(console);
                output = writer.ToString();
            }
        }

        private static string ServerList(params string[] servers)
        {
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, servers);
            return file;
        }

        [Fact]
        public void PrintsThePublicAddressFromTheServerList()
        {
            string output;
            // On loopback the mapped address is the local one, so the printed public address is
            // 127.0.0.1.
            Assert.Equal(0, Run(out output, "-f", ServerList("localhost", "127.0.0.1")));
            Assert.Equal("127.0.0.1", output.Trim());
        }

        [Fact]
        public void WaitsTheIntervalAndStopsTryingServersOnceTheTimeoutHasPassed()
        {
            string output;
            var watch = Stopwatch.StartNew();
            // Each dead server takes about 2 s; the 2 s interval after the first one passes the 1 s timeout.
            Assert.Equal(202, Run(out output, "-i", "2000", "-t", "1", "-f", ServerList("127.0.0.2", "127.0.0.3", "127.0.0.4")));
            // The lower bound shows the interval was waited. Trying all three servers would take
            // about 10 s, so the upper bound shows the loop stopped early.
            Assert.InRange(watch.Elapsed.TotalSeconds, 3.5, 6);
        }

        [Theory]
        [InlineData(1, "--file=VALUE", "-h")]
        [InlineData(2, "202: no server gave a public address", "-r")]
        [InlineData(100, "filename was not present", "-t", "5")]
        [InlineData(201, "filename was not found", "-f", "no-such-file.txt")]
        [InlineData(100, "", "-t", "x", "-f", "BelveNex.Tests.dll")]
        public void ExitsWithTheCodeOfEachOption(int code, string text, params string[] args)
        {
            string output;
            Assert.Equal(code, Run(out output, args));
            Assert.Contains(text, output);
        }
    }
}
