using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Xml;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using CyneTro.Logging;
using System.Management;
using System.Text.RegularExpressions;

namespace Galvoza.Core.Utilities
{

    /// <summary>
    /// Provides network structures that are serialisable. Provides IPv4 address caching and addition logic plus IP Address lookup functions
    /// </summary>
    internal class NetNode : IPEndPoint, IXmlSerializable
    {
       
        /// <summary>
        /// Performs static initialisation of our address lists. This must be initialised first.
        /// </summary>
        static NetNode()
        {
            // Initialise the address list and create a new object for locking
            sm_aIPv4Addresses = new List<IPAddress>();
            sm_stateLock = new object();

            // Initialise a valid address list then continue monitoring for further changes
            UpdateIPCache();
            // The cache is filled before subscribing, so it is populated before any event arrives.
            // NetworkAddressChanged is raised on another thread, so every refill and read goes
            // through sm_stateLock.
            NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(AddressChangedCallback);
        }

        /// <summary>
        /// Called on all network change events, this provides the mechanism for catching adaptor additions and removals
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        static void AddressChangedCallback(object sender, EventArgs e)
        {
            UpdateIPCache();
        }

        /// <summary>
        /// Updates the cache with all the currently available IPv4 addresses
        /// This structure should be modified to use the latest XP install to handle both
        /// IPv4 and IPv6 so that they may all cached. Currently IPv4 only is supported.
        /// </summary>
        private static void UpdateIPCache()
        {
            // Secure this block then clear the current list so we have no stale entries
            lock (sm_stateLock)
            {
                // Clear the list before we add the new items
                sm_aIPv4Addresses.Clear();

                // Clearing and refilling happen under one lock, so readers never see the list
                // empty or half-filled.
                try
                {
                    // The address search (and subsequent substitution) is done in a try block incase the address search fails so we substitute the old methods

                    // Retrieve the list of azll active (enabled) network providers
                    using (ManagementObjectSearcher oMOS = new ManagementObjectSearcher("SELECT IPAddress FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = 'TRUE'"))
                    // The query also returns IPv6 strings. Those are filtered out below by
                    // AddressFamily.
                    using (ManagementObjectCollection oMOC = oMOS.Get())
                    // Sort out the IPAddresses from the different network providers
                    foreach (ManagementObject item in oMOC)
                    using (item)
                    {
                        string[] addresses = (string[])item["IPAddress"];  // Collection of IPAddress
                        foreach (string ip in addresses)
                        {
                            IPAddress ipAddress;

                            // Add the given ip Address to the address list if it is IPv4
                            if (IPAddress.TryParse(ip, out ipAddress) && ipAddress.AddressFamily == AddressFamily.InterNetwork)
                            {
                                sm_aIPv4Addresses.Add(ipAddress);
                            }
                        }
                    }
                }
                catch(Exception ex) // Address retrieval failure, try earlier methods
                {
                    // A WMI failure, even partway through, falls back to DNS. Addresses already
                    // added from WMI are kept alongside the DNS ones, so duplicates are possible.
                    LOG.ERROR("Exception while using WMI to retrieve addresses. Falling back to using DNS IP retrieval. Exception was: {0}", ex.ToString());

                    // Use the earlier method (may throw a resolving exception)
                    try 
	                {	        
		                //We'll take the first IP interface (which assuming that we have a Network Adapter enabled)
                        IPAddress[] addresses = Dns.GetHostEntry(NetNode.HostName).AddressList;

                        // Add the given ip Address to the address list if it is IPv4
                        foreach (IPAddress ip in addresses)
                        {
                            if (ip.AddressFamily == AddressFamily.InterNetwork)
                            {
                                sm_aIPv4Addresses.Add(ip);
                            }
                        }
	                }
	                catch (Exception ey)
	                {
                        LOG.ERROR("Exception while using DNS to retrieve addresses. Falling back to 127.0.0.1. Exception was: {0}", ey.ToString());
    	            }
                }

                // No matter what, we should have a decent address to base from, if not use the local loopback
                if (sm_aIPv4Addresses.Count == 0)
                {
                    // This keeps the list non-empty, which LocalIPv4Address relies on when it
                    // reads index 0.
                    sm_aIPv4Addresses.Add(IPAddress.Loopback);
                }
            }
        }

        /// <summary>
        /// Helper method that parses the input trying to work out the given IP address, and port if one is specified
        /// </summary>
        /// <param name="address">The IP address ("192.168.1.1") with the optional port specifier on the end (":1234")</param>
        /// <returns>An instance of NetNode that fully describes the given input</returns>
        public static NetNode ParseAddressString(string address)
        {	
		    // Create our own IP structure
	        NetNode ip = new NetNode();

		    // Check
		    if (address == null)
		    {
			    throw new ArgumentNullException();
		    }

		    // Strip with way the white space
		    address = address.Trim();

            // Update: 2011-06-03, Bug 175830 - Fallback to local IP if IP address is invalid
		    // Regex for an IP Address
		    Regex matcher = new Regex("(?<First>2[0-4]\\d|25[0-5]|[01]?\\d\\d?)\\." +
			    				    "(?<Second>2[0-4]\\d|25[0-5]|[01]?\\d\\d?)\\." +
				    			    "(?<Third>2[0-4]\\d|25[0-5]|[01]?\\d\\d?)\\." +
					    		    "(?<Fourth>2[0-4]\\d|25[0-5]|[01]?\\d\\d?)"); 

		    // Get match for ip address
		    Match match = matcher.Match(address); 

		    // Check for a match
		    bool hasAddress = match.Success;

		    // Parse it for the ":" (it has a port number if present then)
		    int colonPos = address.IndexOf(':');

		    // Check for the colon is actually it there
		    if (colonPos > 0)
		    {
			    // Sub-string the address and the port number
			    string ips  = address.Substring(0, colonPos);

			    // Store the Port number
			    ip.Port = Int32.Parse(address.Substring(colonPos+1));

			    try
			    {
				    // Parse the IP string
				    ip.Address = IPAddress.Parse(ips);
			    }
			    catch (Exception)
			    {
                    // Update: 2011-06-03, Bug 175830 - Fallback to local IP if IP address is invalid,
                    // also when a dotted quad was found inside it
                    ip.Address = NetNode.LocalIPv4Address;
			    }
    			
		    }
		    // Else there is no port number
		    else
		    {
			    // Try and work out if there is an address specified as an IP address
			    try
			    {
				    // Find the period used in teh IP address in order to do the check
				    colonPos = address.IndexOf(".");

				    // Text without a period is a bare port: "1234" gives port 1234 and leaves
				    // Address at 0.0.0.0. ":80" also lands here because the colon is at index 0.
				    // It fails Int32.Parse and gets the local address with port 0. "1.2.3" has a
				    // period but no dotted quad, so it also gets the local address.
				    if (colonPos < 0)
					    {
						    // Store as a port number
                            ip.Port = Int32.Parse(address);

					    }
				    else if (hasAddress)
				    {
					    // Parse only if we have a regex match
					    ip.Address = IPAddress.Parse(address);
				    }
                    else
                    {
                        // Update: 2011-06-03, Bug 175830 - Fallback to local IP if IP address is invalid
                        ip.Address = NetNode.LocalIPv4Address;
                    }
			    }
			    // This is an error
			    catch (Exception)
			    {
                    // Update: 2011-06-03, Bug 175830 - Fallback to local IP if IP address is invalid,
                    // also when a dotted quad was found inside it
                    ip.Address = NetNode.LocalIPv4Address;
			    }			
		    }
        	
		    // Return ip address and port number
		    return ip;

        }

        /// <summary>
        /// Returns true if the given address is a multicast address
        /// </summary>
        /// <param name="addrAndPort">The ip address (with our without the port)</param>
        /// <returns>true if the given IP address is multicast</returns>
        public static bool IsMulticastAddress(string addrAndPort)
        {
            // ParseAddressString sets Address and Port directly, not through Initialise, so its
            // flags stay false. That is why this re-tests the address itself.
            NetNode addr = NetNode.ParseAddressString(addrAndPort);
            return IsMulticastAddress(addr.Address);
        }

        /// <summary>
        /// Returns true if the given address is a multicast address
        /// </summary>
        /// <param name="addr">The ip address </param>
        /// <returns>true if the given IP address is multicast</returns>
        public static bool IsMulticastAddress(IPAddress addr)
        {
            byte[] addrBytes = addr.GetAddressBytes();

            if (addrBytes[0] >= 224 && addrBytes[0] <= 239)
                return true;

            return false;
        }

        /// <summary>
        /// Returns true if the given address is a broadcast address
        /// </summary>
        /// <param name="addrAndPort">The ip address (with our without the port)</param>
        /// <returns>true if the given IP address is broadcast</returns>
        public static bool IsBroadcastAddress(string addrAndPort)
        {
            NetNode addr = NetNode.ParseAddressString(addrAndPort);
            return IsBroadcastAddress(addr.Address);
        }

        /// <summary>
        /// Returns true if the given address is a broadcast address
        /// </summary>
        /// <param name="addr">The ip address </param>
        /// <returns>true if the given IP address is broadcast</returns>
        public static bool IsBroadcastAddress(IPAddress addr)
        {
            byte[] addrBytes = addr.GetAddressBytes();

            if (addrBytes[3] == 255)
                return true;

            return false;
        }

        /// <summary>
        /// Retrieves the system (host) name
        /// </summary>
        public static string HostName
        {
            get
            {
                // Each read queries the system again. The value is not cached.
                return Dns.GetHostName();
            }
        }

        /// <summary>
        /// Returns the primary (best choice) local address
        /// </summary>
        public static IPAddress LocalIPv4Address
        {
            get
            {
                // The address-change callback rebuilds the list on another thread, hence the lock.
                // The list is never empty, so index 0 exists. The first entry follows WMI order,
                // or DNS order on fallback.
                lock (sm_stateLock)
                {
                    //Get our address from the cache (which is initialised at startup)
                    return sm_aIPv4Addresses[0];
                }
            }
        }

        /// <summary>
        /// Returns a list of IPAddresses associated with this host
        /// </summary>
        public static IPAddress[] LocalIPv4AddressList
        {
            get
            {
                lock (sm_stateLock)
                {
                    // A copy is returned so callers can iterate while the cache is rebuilt.
                    return sm_aIPv4Addresses.ToArray();
                }
            }
        }

        /// <summary>
        /// Returns the aliases associated with the host
        /// </summary>
        public static string[] Aliases
        {
            get
            {
                // Return aliases, null if an exception is caught (aliases may not be initialised)

                try
                {
                    // Any lookup failure yields null, so callers must check before use.
                    return (Dns.GetHostEntry(NetNode.HostName).Aliases);
                }
                catch
                {
                    return null;
                }
            }
        }

        // IPAddress cache so we do not need to keeping looking up the IP address each creation of an address
        private static List<IPAddress> sm_aIPv4Addresses;

        // Our object with which to lock with in order to query or update the above storage
        private static object sm_stateLock;

    #region IPEndPoint implementation

        public NetNode(System.Net.EndPoint ep) : base(0, 0)
        {
            // A null endpoint also fails this test and throws ArgumentException, as does any
            // non-IP endpoint.
            if (!(ep is System.Net.IPEndPoint) )
                throw new ArgumentException("Cannot convert to IPEndPoint", "ep");
            IPEndPoint ipep = ep as IPEndPoint;
            Initialise(ipep.Address, ipep.Port);
        }

        public NetNode(IPEndPoint ep) : base(0, 0)
        {
            // NetNode(string) routes through here by casting the parsed result, so the address
            // from ParseAddressString gets its flags computed.
            Initialise(ep.Address, ep.Port);
        }

        public NetNode() : base(0, 0)
        {
        }

        public NetNode(UInt64 addr, int port) : base(0, 0)
        {
            // IPAddress(long) reads the value's bytes in memory order. On a little-endian machine
            // 0x0100007F is 127.0.0.1. A value above 0xFFFFFFFF throws
            // ArgumentOutOfRangeException.
            Initialise(new IPAddress((long)addr), port);
        }

        public NetNode(UInt64 addr) : this(addr, 0)
        {
        }

        // Create ip address from string "192.168.1.1:1000"
        public NetNode(string addrAndPort)
            : this(NetNode.ParseAddressString(addrAndPort))
        {
        }

        public NetNode(string addr, ushort port) : base(0, 0)
        {
            // IPAddress.Parse throws FormatException on bad text. Unlike ParseAddressString, there
            // is no fallback to a local address here.
            Initialise(IPAddress.Parse(addr), port);
        }

        public NetNode(string addr, int port)  : base(0, 0)
        {
            Initialise(IPAddress.Parse(addr), port);
        }

        public NetNode(IPAddress addr, ushort port) : base(0, 0)
        {
            Initialise(addr, port);
        }

        public NetNode(IPAddress addr, int port)  : base(0, 0)
        {
            Initialise(addr, port);
        }

        // Create ip address with port only
        public NetNode(int port)  : base(0, 0)
        {
            // IPAddress.Any counts as local in Initialise.
            Initialise(IPAddress.Any, port);
        }

        private void Initialise(IPAddress addr, int port)
        {
            Address = addr;
            Port = port;

            // Check if this address is an MCast address
            m_isMulticast = NetNode.IsMulticastAddress(addr);

            // Check if this address is a broadcast address
            m_isBroadcast = NetNode.IsBroadcastAddress(addr);

            // You need to specify a port for MCast addresses
            if (m_isMulticast && port == 0)
            {
                throw new System.ArgumentException("Must specify a port for a multicast address");
            }

            // See if this address lives locally on the host machine (i.e. we are binding to INADDR_ANY)
            m_isLocal = this.Address.Equals(IPAddress.Loopback) || this.Address.Equals(IPAddress.Any);

            // Check this against our list of known addresses
            if (!m_isLocal)
            {
                // Get the list of addresses to test against
                IPAddress[] addrs = NetNode.LocalIPv4AddressList;

                // Iterate through the list of addresses checking for a match on our local list
                for (int i = 0; !m_isLocal && i < addrs.Length; ++i)
                {
                    m_isLocal = Address.Equals(addrs[i]);
                }
            }
        }

        /// <summary>
        /// Returns TRUE if the address is bound to the local host machine
        /// </summary>
        public bool IsLocal
        {
            get
            {
                return m_isLocal;
            }
        }

        /// <summary>
        /// Returns TRUE if the address is a multicast address
        /// </summary>
        public bool IsMulticast
        {
            get
            {
                return m_isMulticast;
            }
        }

        /// <summary>
        /// Returns TRUE if the address is a broadcast address
        /// </summary>
        public bool IsBroadcast
        {
            get
            {
                return m_isBroadcast;
            }
        }

        /// <summary>
        /// Returns the IP address of the node as an unsigned int. 
        /// </summary>
        /// <param name="network">If true, then returns the address as an network-order integer (big endian)</param>
        /// <returns>The address as an unsigned int in either host order (little endian) or network order (big endian)</returns>
        /// <remarks>See http://en.wikipedia.org/wiki/Endianness</remarks>
        public UInt32 AddressAsUInt32(bool network)
        {
            byte[] addressBytes = Address.GetAddressBytes();

            // The bytes are in network order already, so host order needs them reversed here
            if (BitConverter.IsLittleEndian && !network)
                Array.Reverse(addressBytes);
            return BitConverter.ToUInt32(addressBytes, 0);
        }

        /// <summary>
        /// Returns the IP port of the node as an unsigned 16-bit int. 
        /// </summary>
        /// <param name="network">If true, then returns the port as an network-order integer (big endian)</param>
        /// <returns>The port as an unsigned int in either host order (little endian) or network order (big endian)</returns>
        /// <remarks>See http://en.wikipedia.org/wiki/Endianness</remarks>
        public UInt16 PortAsUInt16(bool network)
        {
            if (BitConverter.IsLittleEndian && network)
            {
                byte[] portBytes = BitConverter.GetBytes((UInt16)Port);
                Array.Reverse(portBytes);
                return BitConverter.ToUInt16(portBytes, 0);
            }
            else
                return (UInt16)Port;
        }

    #endregion

    #region IXmlSerializable implementation

        /// <summary>
        /// Serialisable <c>NetNode</c> node to the given XML writer.
        /// </summary>
        /// <example>An example of how the returned node should look:
        /// <code>
        /// <NetNode>
        ///		<ipAddress>0.0.0.0</ipAddress>
        ///		<port>0</port>
        /// </NetNode>
        /// </code>
        /// </example>
        /// <param name="xw">The output XML writer.</param>
        public void WriteXml(XmlWriter xw)
        {
            //<NetNode>
            xw.WriteStartElement("NetNode");
            // ReadXml expects exactly this element order: ipAddress, then port, inside NetNode.
            xw.WriteStartElement("ipAddress");
            xw.WriteString(this.Address.ToString());
            xw.WriteEndElement();
            xw.WriteStartElement("port");
            xw.WriteString(this.Port.ToString());
            xw.WriteEndElement();
            xw.WriteEndElement();
        }


        /// <summary>
        /// Not implimented, return null.
        /// </summary>
        /// <returns>Return with null.</returns>
        public XmlSchema GetSchema()
        {
            return null;
        }


        /// <summary>
        /// Convert XML element to internal object
        /// </summary>
        /// <param name="xr">The input XML reader. The start element should be <c><NetNode></c>.</param>
        public void ReadXml(XmlReader xr)
        {
            // ReadStartElement throws XmlException if the next element has a different name.
            xr.ReadStartElement("NetNode");
            xr.ReadStartElement("ipAddress");
            Address = IPAddress.Parse(xr.ReadString());
            xr.ReadEndElement();
            xr.ReadStartElement("port");
            Port = Int32.Parse(xr.ReadString());
            xr.ReadEndElement();
            xr.ReadEndElement();
            // IsLocal, IsMulticast and IsBroadcast are worked out for the loaded address
            Initialise(Address, Port);
        }

        #endregion

        /// <summary>
        /// Returns the address and port in standard form
        /// </summary>
        /// <returns>The address:port (e.g. "127.0.0.1:11000") or if the port number is 0 just the address (e.g. "127.0.0.1")</returns>
        public override string ToString()
        {
            if (Port <= 0)
                return Address.ToString();

            return String.Format("{0}:{1}", Address.ToString(), Port.ToString());
        }

        private bool m_isMulticast; // true if this is a Multicast node
        private bool m_isBroadcast; // true if this is a Broadcast node
        private bool m_isLocal;     // true if the address specified is in our local "routing table", i.e. we are listening on it
    }
}
