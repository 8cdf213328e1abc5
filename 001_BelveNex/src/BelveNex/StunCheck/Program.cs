/*
 * Finds this machine's public IP address by asking STUN servers listed one per line in the file
 * given with -f, and prints that address. The server list is shuffled, then each entry is queried
 * over UDP on port 3478 until one reports a public endpoint or the timeout passes. The retry delay
 * and timeout come from Settings unless -i or -t override them. Option errors and requests for
 * help or return codes exit early through ExitCodes.Exit with their own codes.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Net.Sockets;

using LumiSoft.Net.STUN.Client;
using LumiSoft.Net;

using Mono.Options;

namespace BelveNex.StunCheck
{
    class Program
    {
        static int Main(string[] args)
        {
            string cmdName = "UPnPCheck";
            bool showHelp = false;
            bool showReturnCodes = false;
            int verbose = 0;
            string milliseconds = null;
            string seconds = null;
            string filename = null;
            // -h and -r set their flags only when present, because Mono.Options passes a non-null
            // value for a switch that appears on the command line.
            var p = new OptionSet() {
                { "f|file=", "the file listing available STUN servers", v => filename = v },
                { "i|interval=", "the retry interval in Milliseconds", v => milliseconds = v },
                { "t|timeout=", "the timeout of the program in Seconds", v => seconds = v},
                { "v|verbose",  v => { ++verbose; } },
                { "h|?|help", "show help and exit", v => showHelp = v != null },
                { "r|returncodes", "show program return codes and exit", v => showReturnCodes = v != null },
            };

            try
            {
                p.Parse(args);
            }
            catch (OptionException e)
            {
                Console.Write(cmdName);
                Console.WriteLine(e.Message);
                Console.WriteLine(string.Format("Try `{0} --help` for more information.", cmdName));
                return ExitCodes.Exit(100, null, true);
            }

            // The return-code listing is checked before help, so -r wins when both are given.
            if (showReturnCodes)
            {
                Console.WriteLine(ExitCodes.ListExitCodes(null));

                return ExitCodes.Exit(2, null, true);
            }

            if (showHelp)
            {
                ExitCodes.ShowHelp(cmdName, "[OPTIONS+]", "Print the external IP address found from a UPnP gateway.", p);

                return ExitCodes.Exit(1, null, true);
            }

            if (String.IsNullOrEmpty(filename))
            {
                Console.WriteLine("filename was not present, use -f or -filename");

                return ExitCodes.Exit(100, null, true);
            }

            if (!File.Exists(filename))
            {
                Console.WriteLine("filename was not found, use -f or -filename");

                return ExitCodes.Exit(201, null, true);
            }

            int retryMs = Settings.Default.RetryMilliseconds;
            int timeoutSec = Settings.Default.TimeoutSeconds;
            // An absent option keeps the Settings value, while a non-numeric one such as "-i abc"
            // fails TryParse and exits with 100.
            if (milliseconds != null && !int.TryParse(milliseconds, out retryMs))
            {
                return ExitCodes.Exit(100, null, true);
            }
            if (seconds != null && !int.TryParse(seconds, out timeoutSec))
            {
                return ExitCodes.Exit(100, null, true);
            }

            TimeSpan retryDelay = TimeSpan.FromMilliseconds(retryMs);
            TimeSpan timeout = TimeSpan.FromSeconds(timeoutSec);

            Collection<String> stunServers = new Collection<String>();
            try
            {
                // The file is checked again because it may vanish after the earlier check. A
                // missing or unreadable file falls back to the single server stunserver.org. Blank
                // lines are kept as empty entries.
                if (File.Exists(filename))
                {
                    var lines = File.ReadAllLines(filename);

                    foreach (var item in lines)
                    {
                        var server = item.Trim();
                        stunServers.Add(server);
                    }
                }
                else
                {
                    stunServers.Add("stunserver.org");
                }
            }
            catch (Exception)
            {
                stunServers.Add("stunserver.org");
            }

            // A Fisher–Yates shuffle; with three servers, index 2 swaps with a random index from 0
            // to 2, then index 1 swaps with one from 0 to 1.
            Random r = new Random();
            int n = stunServers.Count;
            while (n > 1)
            {
                n--;
                int k = r.Next(n + 1);
                String value = stunServers[k];
                stunServers[k] = stunServers[n];
                stunServers[n] = value;
            }
            // The first server that reports a public endpoint ends the program with 0. An
            // exception or no answer moves on to the next server after retryDelay, until timeout has passed.
            DateTime started = DateTime.UtcNow;
            foreach (var item in stunServers)
            {
                // The timeout is checked only before each query, so a slow query plus its sleep
                // can run past it.
                if (DateTime.UtcNow - started > timeout)
                {
                    break;
                }
                try
                {
                    // Each server gets its own UDP socket on an ephemeral port, and the using
                    // block closes it even on the early return.
                    using (var socket = Net_Utils.CreateSocket(new IPEndPoint(IPAddress.Any, 0), ProtocolType.Udp))
                    {
                        STUN_Result result = STUN_Client.Query(item, 3478, socket);
                        // A result without a public endpoint falls through to the next server, the
                        // same as an exception does.
                        if (result.PublicEndPoint != null)
                        {
                            Console.WriteLine(result.PublicEndPoint.Address.ToString());

                            return 0;
                        }
                    }
                }
                catch (Exception)
                {
                }
                // The delay also runs after the last server, before 202 is returned.
                System.Threading.Thread.Sleep(retryDelay);
            }

            // Reached when every server failed, the timeout passed or the list was empty.
            return 202;
        }
    }
}
