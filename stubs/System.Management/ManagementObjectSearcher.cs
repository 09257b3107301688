// Stand-in for WMI's System.Management, whose Mono build throws NotImplementedException. It holds
// only what the tool calls, and answers Win32_NetworkAdapterConfiguration, the one class the tool
// asks for, with the IP-enabled adapters that System.Net.NetworkInformation reports.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        public ManagementObjectSearcher(string queryString)
        {
        }

        public ManagementObjectCollection Get()
        {
            ManagementObjectCollection tCollection = new ManagementObjectCollection();
            foreach (NetworkInterface tAdapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                IPInterfaceProperties tProperties = tAdapter.GetIPProperties();
                // An adapter is IP-enabled when it has an address; loopback is left out.
                if (tAdapter.NetworkInterfaceType == NetworkInterfaceType.Loopback || tProperties.UnicastAddresses.Count == 0)
                {
                    continue;
                }
                ManagementObject tObject = new ManagementObject();
                tObject.m_tProperties["IPAddress"] = tProperties.UnicastAddresses.Select(a => a.Address.ToString()).ToArray();
                tObject.m_tProperties["DefaultIPGateway"] = tProperties.GatewayAddresses.Select(a => a.Address.ToString()).ToArray();
                tObject.m_tProperties["DNSServerSearchOrder"] = tProperties.DnsAddresses.Select(a => a.ToString()).ToArray();
                tCollection.m_tObjects.Add(tObject);
            }
            return tCollection;
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        internal List<ManagementObject> m_tObjects = new List<ManagementObject>();

        public IEnumerator GetEnumerator()
        {
            return m_tObjects.GetEnumerator();
        }
    }

    public class ManagementObject
    {
        internal Dictionary<string, object> m_tProperties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { return m_tProperties[propertyName]; }
        }
    }
}
