// Stands in for the management engine's firmware, a device that can't be had here. It answers
// AMTHI requests over TCP, one per connection, the way HeciWrapper sends them over its bridge and
// the HECI stand-in passes them on, and serves WS-Management on 127.0.0.1:16992 with Digest
// authentication against the local system account that it hands out.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace RalvaVik.DataAccess.Stubs
{
    public class FirmwareStandIn : IDisposable
    {
        const uint CODE_VERSIONS = 0x0400001A;
        const uint PROVISIONING_MODE = 0x04000008;
        const uint GET_LOCAL_SYSTEM_ACCOUNT = 0x04000067;
        const uint INTERNAL_ERROR = 1;
        const string User = "$$OsAdmin";
        const string Realm = "Digest:Firmware";
        const string HostBasedSetupService = "http://intel.com/wbem/wscim/1/ips-schema/1/IPS_HostBasedSetupService";
        const string HostBasedSetupServiceName = "Intel(r) AMT Host Based Setup Service";
        static readonly XNamespace Soap = "http://www.w3.org/2003/05/soap-envelope";

        readonly bool consumer;
        readonly string amtVersion;
        readonly int[] allowedControlModes;
        readonly string password = Guid.NewGuid().ToString("N").Substring(0, 16);
        readonly string nonce = Guid.NewGuid().ToString("N");
        readonly TcpListener amthi;
        readonly HttpListener wsman;

        /// <summary>
        /// Starts AMTHI on 127.0.0.1:port and, with wsman, WS-Management on 127.0.0.1:16992. A
        /// consumer firmware has no AMT: no "AMT" version and no provisioning mode.
        /// </summary>
        public FirmwareStandIn(ushort port = 10000, bool consumer = false, string amtVersion = "11.8.55", int[] allowedControlModes = null, bool wsman = true)
        {
            this.consumer = consumer;
            this.amtVersion = amtVersion;
            this.allowedControlModes = allowedControlModes ?? new[] { 2, 1 };
            amthi = new TcpListener(IPAddress.Loopback, port);
            amthi.Start();
            Run(amthi.AcceptTcpClient, AnswerAmthi);
            if (wsman)
            {
                this.wsman = new HttpListener();
                this.wsman.Prefixes.Add("http://127.0.0.1:16992/");
                this.wsman.Start();
                Run(this.wsman.GetContext, AnswerWsman);
            }
        }

        public static void Main(string[] args)
        {
            ushort port = 10000;
            bool consumer = false;
            string amtVersion = "11.8.55";
            int[] modes = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port") port = ushort.Parse(args[++i]);
                else if (args[i] == "--consumer") consumer = true;
                else if (args[i] == "--amt-version") amtVersion = args[++i];
                else if (args[i] == "--modes") modes = args[++i].Split(',').Select(int.Parse).ToArray();
                else throw new ArgumentException("Usage: [--port N] [--consumer] [--amt-version X.Y.Z] [--modes 2,1]");
            }
            using (new FirmwareStandIn(port, consumer, amtVersion, modes))
            {
                Console.WriteLine("Firmware stand-in: AMTHI on 127.0.0.1:{0}, WS-Management on 127.0.0.1:16992", port);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            amthi.Stop();
            if (wsman != null) wsman.Close();
        }

        /// <summary>
        /// Answers each connection on a background thread until the listener is stopped; a
        /// connection that fails ends only itself.
        /// </summary>
        static void Run<T>(Func<T> accept, Action<T> answer)
        {
            new Thread(() =>
            {
                while (true)
                {
                    T connection;
                    try
                    {
                        connection = accept();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    try
                    {
                        answer(connection);
                    }
                    catch (Exception)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }

        void AnswerAmthi(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                byte[] header = new byte[12];
                // A connection closed before a whole header is a probe, as HECI_Init makes.
                if (!ReadFully(stream, header)) return;
                uint command = BitConverter.ToUInt32(header, 4);
                if (!ReadFully(stream, new byte[BitConverter.ToUInt32(header, 8)])) return;

                byte[] data = null;
                if (command == CODE_VERSIONS) data = CodeVersions();
                else if (command == PROVISIONING_MODE && !consumer) data = BitConverter.GetBytes(1u);
                else if (command == GET_LOCAL_SYSTEM_ACCOUNT) data = Zeroed(User, 33).Concat(Zeroed(password, 33)).ToArray();

                byte[] reply = new byte[16 + (data ?? new byte[0]).Length];
                reply[0] = 1;
                reply[1] = 1;
                BitConverter.GetBytes(command | 0x00800000).CopyTo(reply, 4);
                BitConverter.GetBytes(reply.Length - 12).CopyTo(reply, 8);
                BitConverter.GetBytes(data == null ? INTERNAL_ERROR : 0).CopyTo(reply, 12);
                if (data != null) data.CopyTo(reply, 16);
                stream.Write(reply, 0, reply.Length);
            }
        }

        static bool ReadFully(Stream stream, byte[] buffer)
        {
            int total = 0, n = 1;
            while (total < buffer.Length && (n = stream.Read(buffer, total, buffer.Length - total)) > 0) total += n;
            return total == buffer.Length;
        }

        byte[] CodeVersions()
        {
            string[][] entries = consumer ? new[] { new[] { "Flash", amtVersion } } : new[] { new[] { "Flash", amtVersion }, new[] { "AMT", amtVersion } };
            MemoryStream data = new MemoryStream();
            data.Write(Zeroed("BIOS", 65), 0, 65);
            data.Write(BitConverter.GetBytes(entries.Length), 0, 4);
            foreach (string[] entry in entries)
            {
                foreach (string text in entry)
                {
                    data.Write(BitConverter.GetBytes((ushort) text.Length), 0, 2);
                    data.Write(Zeroed(text, 20), 0, 20);
                }
            }
            return data.ToArray();
        }

        static byte[] Zeroed(string text, int length)
        {
            byte[] bytes = new byte[length];
            Encoding.ASCII.GetBytes(text).CopyTo(bytes, 0);
            return bytes;
        }

        void AnswerWsman(HttpListenerContext context)
        {
            using (HttpListenerResponse response = context.Response)
            {
                if (!Authorized(context.Request))
                {
                    // The client answers the challenge on a new connection.
                    response.KeepAlive = false;
                    response.StatusCode = 401;
                    response.AddHeader("WWW-Authenticate", string.Format("Digest realm=\"{0}\", nonce=\"{1}\", qop=\"auth\", algorithm=MD5", Realm, nonce));
                    return;
                }

                XElement request = XElement.Load(context.Request.InputStream);
                XElement Find(string name) => request.Descendants().FirstOrDefault(e => e.Name.LocalName == name);
                XElement body;
                if ((string) Find("Action") == "http://schemas.xmlsoap.org/ws/2004/09/transfer/Get" && (string) Find("ResourceURI") == HostBasedSetupService
                    && (string) Find("Selector")?.Attribute("Name") == "Name" && (string) Find("Selector") == HostBasedSetupServiceName)
                {
                    XNamespace service = HostBasedSetupService;
                    body = new XElement(service + "IPS_HostBasedSetupService",
                        new XElement(service + "Name", HostBasedSetupServiceName),
                        allowedControlModes.Select(mode => new XElement(service + "AllowedControlModes", mode)));
                }
                else
                {
                    response.StatusCode = 400;
                    body = new XElement(Soap + "Fault",
                        new XElement(Soap + "Code", new XElement(Soap + "Value", "s:Sender")),
                        new XElement(Soap + "Reason", new XElement(Soap + "Text", "Unsupported request")));
                }

                byte[] content = Encoding.UTF8.GetBytes(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap), new XElement(Soap + "Body", body)).ToString());
                response.ContentType = "application/soap+xml; charset=utf-8";
                response.OutputStream.Write(content, 0, content.Length);
            }
        }

        /// <summary>
        /// Checks a Digest answer to this firmware's challenge against the local system account.
        /// </summary>
        bool Authorized(HttpListenerRequest request)
        {
            string authorization = request.Headers["Authorization"] ?? "";
            if (!authorization.StartsWith("Digest ")) return false;
            var fields = Regex.Matches(authorization, @"(\w+)=(?:""([^""]*)""|([^,\s]*))").Cast<Match>()
                .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
            string Field(string name) => fields.TryGetValue(name, out string value) ? value : "";
            if (Field("username") != User || Field("realm") != Realm || Field("nonce") != nonce) return false;

            string ha1 = Md5(User + ":" + Realm + ":" + password);
            string ha2 = Md5(request.HttpMethod + ":" + Field("uri"));
            string expected = Field("qop") == "auth"
                ? Md5(string.Join(":", ha1, nonce, Field("nc"), Field("cnonce"), "auth", ha2))
                : Md5(ha1 + ":" + nonce + ":" + ha2);
            return Field("response") == expected;
        }

        static string Md5(string text)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }
    }
}
