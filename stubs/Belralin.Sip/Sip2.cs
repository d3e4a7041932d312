// Replacement for the SIP2 client library that sip-console calls (no registry serves it): only the
// members that sip-console uses, over a real TCP connection.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Belralin.Sip
{
    public class sip2 : IDisposable
    {
        private readonly string host;
        private readonly int port;
        private TcpClient client;
        private NetworkStream stream;

        public sip2(string host, int port)
        {
            this.host = host;
            this.port = port;
        }

        public void Connect()
        {
            client = new TcpClient();
            client.Connect(host, port);
            stream = client.GetStream();
        }

        public void Dispose()
        {
            client?.Dispose();
        }

        /// <summary>
        /// Sends one message ended by a carriage return and reads the reply up to its carriage
        /// return or the end of the stream.
        /// </summary>
        public Sip2Response Custom(string message)
        {
            var watch = Stopwatch.StartNew();
            var bytes = Encoding.UTF8.GetBytes(message + "\r");
            stream.Write(bytes, 0, bytes.Length);

            var reply = new MemoryStream();
            int b;
            while ((b = stream.ReadByte()) != -1 && b != '\r')
            {
                reply.WriteByte((byte)b);
            }

            return new Sip2Response { Response = Encoding.UTF8.GetString(reply.ToArray()), ResponseTime = watch.ElapsedMilliseconds };
        }
    }

    public class Sip2Response
    {
        public string Response { get; set; }
        public long ResponseTime { get; set; }
    }

    public static class SipDateExtensions
    {
        /// <summary>
        /// The SIP2 date YYYYMMDDZZZZHHMMSS, with four blanks for the zone.
        /// </summary>
        public static string ToSipString(this DateTime date)
        {
            return date.ToString("yyyyMMdd    HHmmss", CultureInfo.InvariantCulture);
        }
    }
}
