// Stand-in for the simulated camera's WS-Discovery service: answers Probes sent to 239.255.255.250:3702 on the loopback interface with a ProbeMatch.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;

namespace SimulatedUnit
{
    /// <summary>
    /// Joins the WS-Discovery group on the loopback interface only and answers each Probe (unicast, to the sender,
    /// from the unit's current address) with the unit's UUID and its device service address, while the unit is online.
    /// </summary>
    public sealed class DiscoveryResponder : IDisposable
    {
        private static readonly IPAddress Group = IPAddress.Parse("239.255.255.250");
        private const int Port = 3702;
        private const string SoapNs = "http://www.w3.org/2003/05/soap-envelope";

        private readonly SimulatedCamera m_camera;
        private UdpClient m_socket;

        public DiscoveryResponder(SimulatedCamera camera)
        {
            m_camera = camera;
        }

        public void Start()
        {
            var socket = new UdpClient();
            socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Client.Bind(new IPEndPoint(IPAddress.Any, Port));
            socket.JoinMulticastGroup(Group, IPAddress.Loopback);
            m_socket = socket;
            new Thread(() => Receive(socket)) { IsBackground = true, Name = "SimulatedCamera WS-Discovery" }.Start();
        }

        public void Dispose()
        {
            m_socket?.Close();
            m_socket = null;
        }

        private void Receive(UdpClient socket)
        {
            var remote = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                while (true)
                {
                    var datagram = socket.Receive(ref remote);
                    // Probes from this machine only: answers never leave it.
                    var answer = IPAddress.IsLoopback(remote.Address) ? Answer(datagram) : null;
                    if (answer != null)
                    {
                        string address;
                        lock (m_camera.SyncRoot)
                        {
                            address = m_camera.Address;
                        }

                        using (var sender = new UdpClient(new IPEndPoint(IPAddress.Parse(address), 0)))
                        {
                            sender.Send(answer, answer.Length, remote);
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is NullReferenceException)
            {
                // stopped (UdpClient.Receive throws NullReferenceException when Dispose closes it meanwhile)
            }
        }

        // The ProbeMatches answering a Probe this unit matches (types and scopes), or null.
        private byte[] Answer(byte[] datagram)
        {
            var document = new XmlDocument();
            try
            {
                document.LoadXml(Encoding.UTF8.GetString(datagram));
            }
            catch (XmlException)
            {
                return null;
            }

            var probe = document.DocumentElement?.GetElementsByTagName("Body", SoapNs).OfType<XmlElement>().FirstOrDefault()?.FirstChild as XmlElement;
            var messageId = document.GetElementsByTagName("MessageID", "*").OfType<XmlElement>().FirstOrDefault();
            if (probe == null || probe.LocalName != "Probe" || messageId == null)
            {
                return null;
            }

            string address, uuid, scopes;
            lock (m_camera.SyncRoot)
            {
                if (!m_camera.IsOnline)
                {
                    return null;
                }

                address = $"http://{m_camera.Address}:{m_camera.ControlPort}/onvif/device_service";
                uuid = "urn:uuid:" + m_camera.Guid;
                scopes = string.Join(" ", new[] { "type/video_encoder", "type/ptz", "hardware/" + m_camera.Model, "name/" + m_camera.Model }
                    .Select(scope => "onvif://www.onvif.org/" + scope));
            }

            var wantedTypes = probe.GetElementsByTagName("Types", probe.NamespaceURI).OfType<XmlElement>().FirstOrDefault()?.InnerText ?? string.Empty;
            var wantedScopes = probe.GetElementsByTagName("Scopes", probe.NamespaceURI).OfType<XmlElement>().FirstOrDefault()?.InnerText ?? string.Empty;
            var separators = new[] { ' ', '\t', '\r', '\n' };
            var types = wantedTypes.Split(separators, StringSplitOptions.RemoveEmptyEntries);
            if (types.Any(type => !type.EndsWith("NetworkVideoTransmitter", StringComparison.Ordinal) && !type.EndsWith("Device", StringComparison.Ordinal))
                || wantedScopes.Split(separators, StringSplitOptions.RemoveEmptyEntries).Any(scope => !scopes.Split(' ').Any(mine => mine.StartsWith(scope, StringComparison.Ordinal))))
            {
                return null;
            }

            var d = probe.NamespaceURI;
            var a = messageId.NamespaceURI;
            var xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                $"<s:Envelope xmlns:s=\"{SoapNs}\" xmlns:a=\"{a}\" xmlns:d=\"{d}\" xmlns:dn=\"http://www.onvif.org/ver10/network/wsdl\">" +
                $"<s:Header><a:MessageID>urn:uuid:{Guid.NewGuid()}</a:MessageID><a:RelatesTo>{SecurityElement.Escape(messageId.InnerText.Trim())}</a:RelatesTo>" +
                $"<a:To>{a}/role/anonymous</a:To><a:Action>{d}/ProbeMatches</a:Action></s:Header>" +
                $"<s:Body><d:ProbeMatches><d:ProbeMatch><a:EndpointReference><a:Address>{uuid}</a:Address></a:EndpointReference>" +
                $"<d:Types>dn:NetworkVideoTransmitter</d:Types><d:Scopes>{SecurityElement.Escape(scopes)}</d:Scopes>" +
                $"<d:XAddrs>{address}</d:XAddrs><d:MetadataVersion>1</d:MetadataVersion></d:ProbeMatch></d:ProbeMatches></s:Body></s:Envelope>";
            return Encoding.UTF8.GetBytes(xml);
        }
    }
}
