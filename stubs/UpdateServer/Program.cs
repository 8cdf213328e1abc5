// Stand-in for the dynamic-DNS provider's update server, which can't be had here. Started as
// "mono UpdateServer.exe PREFIX ACCOUNTS": it answers update and records requests from the accounts
// file, one "username password serial record..." a line, read anew at each request.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace UpdateServer
{
	class Program
	{
		static void Main(string[] args)
		{
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(args[0]);
			listener.Start();
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				byte[] reply = Encoding.UTF8.GetBytes(Answer(context.Request, args[1]));
				context.Response.ContentType = "text/plain";
				context.Response.OutputStream.Write(reply, 0, reply.Length);
				context.Response.Close();
			}
		}

		static string Answer(HttpListenerRequest request, string accountsFile)
		{
			string username = request.QueryString["username"];
			string[] account = File.ReadAllLines(accountsFile)
				.Select(line => line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
				.FirstOrDefault(fields => fields.Length >= 3 && fields[0] == username);
			if (account == null || account[1] != request.QueryString["password"])
			{
				return "error=badauth\ntext=Wrong user name or password\n";
			}
			string[] owned = account.Skip(3).ToArray();
			if (request.Url.AbsolutePath.EndsWith("/records"))
			{
				return "serial=" + account[2] + "\n" + string.Concat(owned.Select(record => "record=" + record + "\n"));
			}
			string[] records = (request.QueryString["records"] ?? "").Split(',');
			string unknown = records.FirstOrDefault(record => !owned.Contains(record));
			if (unknown != null)
			{
				return "error=nohost\ntext=" + unknown + " is not a record of this account\n";
			}
			string address = request.RemoteEndPoint.Address.ToString();
			foreach (string record in records)
			{
				Console.WriteLine(username + " " + record + " " + address);
			}
			return "ip=" + address + "\nserial=" + account[2] + "\n";
		}
	}
}
