// Stand-in for the ONVIF communication layer's WS-Discovery probe: a real Probe sent on the loopback interface only, one DeviceFound per ProbeMatch.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;

namespace ONVIFCommunicationLayer.Discovery
{
    public class DiscoveryProbe
    {
        private static readonly IPEndPoint DiscoveryGroup = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 3702);
        private const string DiscoveryNs = "http://schemas.xmlsoap.org/ws/2005/04/discovery";
        private const string AddressingNs = "http://schemas.xmlsoap.org/ws/2004/08/addressing";

        private readonly object m_lock = new object();
        private UdpClient m_socket;
        private Timer m_timeout;
        private string m_messageId;

        public event Action<OnDiscoveryEvent> DeviceFound;
        public event Action<DiscoveryProbe> ProbeCompleted;

        // scopes: WS-Discovery scopes the devices must match (space separated; empty for any device).
        public void SendProbe(DiscoveryCommand command, int timeoutSeconds, string scopes)
        {
            lock (m_lock)
            {
                if (m_socket != null)
                {
                    throw new InvalidOperationException("A probe is already running");
                }

                m_messageId = "urn:uuid:" + Guid.NewGuid();
                m_socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
                m_socket.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, IPAddress.Loopback.GetAddressBytes());
                m_socket.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);
                m_socket.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastLoopback, true);

                var probe = Encoding.UTF8.GetBytes(ProbeMessage(m_messageId, scopes));
                m_socket.Send(probe, probe.Length, DiscoveryGroup);

                var socket = m_socket;
                new Thread(() => Receive(socket)) { IsBackground = true, Name = "WS-Discovery probe" }.Start();
                m_timeout = new Timer(_ => Complete(true), null, TimeSpan.FromSeconds(Math.Max(0, timeoutSeconds)), Timeout.InfiniteTimeSpan);
            }
        }

        public void CancelProbe()
        {
            Complete(false);
        }

        private void Complete(bool timedOut)
        {
            lock (m_lock)
            {
                if (m_socket == null)
                {
                    return;
                }

                m_timeout.Dispose();
                m_socket.Close();
                m_socket = null;
            }

            if (timedOut)
            {
                ProbeCompleted?.Invoke(this);
            }
        }

        private static string ProbeMessage(string messageId, string scopes)
        {
            var scopesElement = string.IsNullOrWhiteSpace(scopes) ? string.Empty : "<d:Scopes>" + SecurityElementEscape(scopes.Trim()) + "</d:Scopes>";
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                   "<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:a=\"" + AddressingNs + "\" xmlns:d=\"" + DiscoveryNs + "\">" +
                   "<s:Header><a:Action s:mustUnderstand=\"1\">" + DiscoveryNs + "/Probe</a:Action>" +
                   "<a:MessageID>" + messageId + "</a:MessageID>" +
                   "<a:ReplyTo><a:Address>" + AddressingNs + "/role/anonymous</a:Address></a:ReplyTo>" +
                   "<a:To s:mustUnderstand=\"1\">urn:schemas-xmlsoap-org:ws:2005:04:discovery</a:To></s:Header>" +
                   "<s:Body><d:Probe>" + scopesElement + "</d:Probe></s:Body></s:Envelope>";
        }

        private static string SecurityElementEscape(string text)
        {
            return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        private void Receive(UdpClient socket)
        {
            var seen = new HashSet<string>();
            var remote = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                while (true)
                {
                    var datagram = socket.Receive(ref remote);
                    foreach (var found in ReadProbeMatches(datagram))
                    {
                        var key = found.Params[ParameterType.Network_Uuid].Value + "@" + found.Params[ParameterType.Network_UnitId].Value;
                        if (seen.Add(key))
                        {
                            DeviceFound?.Invoke(found);
                        }
                    }
                }
            }
            catch (SocketException)
            {
                // socket closed at the end of the probe
            }
            catch (Exception ex) when (ex is ObjectDisposedException || ex is NullReferenceException)
            {
                // socket closed at the end of the probe (UdpClient.Receive throws NullReferenceException when closed meanwhile)
            }
        }

        // ProbeMatch answers to this probe: the device's address (host of its first XAddr) and its UUID (endpoint reference).
        private IEnumerable<OnDiscoveryEvent> ReadProbeMatches(byte[] datagram)
        {
            var found = new List<OnDiscoveryEvent>();
            var document = new XmlDocument();
            try
            {
                document.LoadXml(Encoding.UTF8.GetString(datagram));
            }
            catch (XmlException)
            {
                return found;
            }

            var names = new XmlNamespaceManager(document.NameTable);
            names.AddNamespace("d", DiscoveryNs);
            names.AddNamespace("a", AddressingNs);
            var relatesTo = document.SelectSingleNode("//a:RelatesTo", names);
            if (relatesTo == null || relatesTo.InnerText.Trim() != m_messageId)
            {
                return found;
            }

            foreach (XmlNode match in document.SelectNodes("//d:ProbeMatches/d:ProbeMatch", names))
            {
                var endpoint = match.SelectSingleNode("a:EndpointReference/a:Address", names)?.InnerText.Trim();
                var xaddrs = match.SelectSingleNode("d:XAddrs", names)?.InnerText.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (string.IsNullOrEmpty(endpoint) || xaddrs == null || xaddrs.Length == 0 || !Uri.TryCreate(xaddrs[0], UriKind.Absolute, out var xaddr))
                {
                    continue;
                }

                var uuid = endpoint.StartsWith("urn:uuid:", StringComparison.OrdinalIgnoreCase) ? endpoint.Substring(9) : endpoint;
                var discovered = new OnDiscoveryEvent();
                discovered.Params.Add(new ParamValuePair(ParameterType.Network_UnitId, xaddr.Host));
                discovered.Params.Add(new ParamValuePair(ParameterType.Network_Uuid, uuid));
                found.Add(discovered);
            }

            return found;
        }
    }
}
