// Stand-in for the library system's SIP2 server, the host that sip-console monitors: answers login,
// checkout and checkin on 127.0.0.1, keeping loans in memory while it runs.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Belralin.Sip;

namespace SipServer
{
    public static class Server
    {
        // Item id to the id of the patron who has it on loan, shared by all connections.
        private static readonly ConcurrentDictionary<string, string> Loans = new ConcurrentDictionary<string, string>();

        static void Main(string[] args)
        {
            var listener = Start(args.Length > 0 ? int.Parse(args[0]) : 6001);
            Console.WriteLine($"SIP2 server stand-in on 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
            Task.Delay(-1).Wait();
        }

        /// <summary>
        /// Listens on 127.0.0.1 (port 0 takes a free one) and serves each connection on its own task.
        /// </summary>
        public static TcpListener Start(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client));
                }
            });
            return listener;
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                var message = new MemoryStream();
                int b;
                while ((b = stream.ReadByte()) != -1)
                {
                    if (b == '\n') continue;
                    if (b != '\r')
                    {
                        message.WriteByte((byte)b);
                        continue;
                    }
                    var reply = Encoding.UTF8.GetBytes(Answer(Encoding.UTF8.GetString(message.ToArray())) + "\r");
                    stream.Write(reply, 0, reply.Length);
                    message.SetLength(0);
                }
            }
        }

        private static string Answer(string message)
        {
            var code = message.Length >= 2 ? message.Substring(0, 2) : "";
            var fixedLength = code == "93" ? 4 : code == "11" ? 40 : code == "09" ? 39 : int.MaxValue;
            if (message.Length < fixedLength) return "96";

            var fields = new Dictionary<string, string>();
            foreach (var field in message.Substring(fixedLength).Split('|'))
            {
                if (field.Length >= 2) fields[field.Substring(0, 2)] = field.Substring(2);
            }
            string Field(string name) => fields.TryGetValue(name, out var value) ? value : "";
            var now = DateTime.Now.ToSipString();

            if (code == "93") return Field("CN") != "" && Field("CO") != "" ? "941" : "940";

            if (code == "11")
            {
                var patron = Field("AA");
                var item = Field("AB");
                var renewal = Loans.TryGetValue(item, out var holder) && holder == patron;
                var ok = patron != "" && item != "" && (holder == null || renewal);
                if (ok) Loans[item] = patron;
                var due = ok ? DateTime.Now.AddDays(14).ToSipString() : "";
                return $"12{(ok ? 1 : 0)}{(renewal ? 'Y' : 'N')}N{(ok ? 'Y' : 'N')}{now}AO{Field("AO")}|AA{patron}|AB{item}|AJ|AH{due}|";
            }

            var checkedIn = Loans.TryRemove(Field("AB"), out _);
            return $"10{(checkedIn ? 1 : 0)}{(checkedIn ? 'Y' : 'N')}N{(checkedIn ? 'N' : 'Y')}{now}AO{Field("AO")}|AB{Field("AB")}|AQ{Field("AP")}|";
        }
    }
}
