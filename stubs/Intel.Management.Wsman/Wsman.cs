// Stands in for Intel's WS-Management client library, which no registry serves: only what
// RalvaVik.DataAccess calls, a WS-Transfer Get of one instance selected by one key.
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Intel.Management.Wsman
{
    public interface IWsmanConnection
    {
        string Address { get; set; }
        string AuthenticationScheme { get; set; }
        string Username { get; set; }
        string Password { get; set; }
        WsmanReference NewReference(string query);
        void Close();
    }

    public class WsmanConnection : IWsmanConnection
    {
        HttpClient client;

        public string Address { get; set; }
        public string AuthenticationScheme { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// Takes "SELECT * FROM &lt;class&gt; WHERE &lt;key&gt;='&lt;value&gt;'".
        /// </summary>
        public WsmanReference NewReference(string query)
        {
            Match m = Regex.Match(query, @"^SELECT \* FROM (\w+) WHERE (\w+)='(.*)'$");
            if (!m.Success) throw new ArgumentException("Unsupported query: " + query);
            string className = m.Groups[1].Value;
            string schema = className.StartsWith("IPS_") ? "http://intel.com/wbem/wscim/1/ips-schema/1/"
                : className.StartsWith("AMT_") ? "http://intel.com/wbem/wscim/1/amt-schema/1/"
                : "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/";
            return new WsmanReference(this, schema + className, m.Groups[2].Value, m.Groups[3].Value);
        }

        internal XElement Send(XElement envelope)
        {
            if (client == null)
            {
                CredentialCache credentials = new CredentialCache();
                credentials.Add(new Uri(Address), AuthenticationScheme, new NetworkCredential(Username, Password));
                client = new HttpClient(new HttpClientHandler { Credentials = credentials });
            }
            StringContent content = new StringContent(envelope.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "application/soap+xml");
            HttpResponseMessage response = client.PostAsync(Address, content).GetAwaiter().GetResult();
            response.EnsureSuccessStatusCode();
            return XElement.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        }

        public void Close()
        {
            if (client != null) client.Dispose();
            client = null;
        }
    }

    public class WsmanReference
    {
        static readonly XNamespace Soap = "http://www.w3.org/2003/05/soap-envelope";
        static readonly XNamespace Addressing = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
        static readonly XNamespace Wsman = "http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd";

        readonly WsmanConnection connection;
        readonly string resourceUri, key, value;

        internal WsmanReference(WsmanConnection connection, string resourceUri, string key, string value)
        {
            this.connection = connection;
            this.resourceUri = resourceUri;
            this.key = key;
            this.value = value;
        }

        /// <summary>
        /// Sends a WS-Transfer Get; throws when the service answers with an error or not at all.
        /// </summary>
        public WsmanInstance Get()
        {
            XElement envelope = new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "s", Soap),
                new XAttribute(XNamespace.Xmlns + "a", Addressing),
                new XAttribute(XNamespace.Xmlns + "w", Wsman),
                new XElement(Soap + "Header",
                    new XElement(Addressing + "To", connection.Address),
                    new XElement(Wsman + "ResourceURI", resourceUri),
                    new XElement(Addressing + "ReplyTo", new XElement(Addressing + "Address", "http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous")),
                    new XElement(Addressing + "Action", "http://schemas.xmlsoap.org/ws/2004/09/transfer/Get"),
                    new XElement(Addressing + "MessageID", "uuid:" + Guid.NewGuid()),
                    new XElement(Wsman + "SelectorSet", new XElement(Wsman + "Selector", new XAttribute("Name", key), value))),
                new XElement(Soap + "Body"));
            XElement body = connection.Send(envelope).Element(Soap + "Body");
            return new WsmanInstance(body.Elements().First());
        }
    }

    public class WsmanInstance
    {
        readonly XElement element;

        internal WsmanInstance(XElement element)
        {
            this.element = element;
        }

        /// <summary>
        /// The text of every element of that name in the instance.
        /// </summary>
        public string[] GetProperty(string name)
        {
            return element.Elements().Where(e => e.Name.LocalName == name).Select(e => e.Value.Trim()).ToArray();
        }
    }
}
