/*
 * Finds and addresses targets with a UDP discovery protocol, run through one UdpInterface per
 * local IPv4 address. Scan sends discover requests and treats each reply not flagged as a valid IP
 * as a pending target, asking it for its IP configuration; the pending entry is stored once the
 * matching configuration reply arrives. A TCP connect to the debug port marks targets whose boot
 * port answers, and AnalyzeTargets then flags duplicates. ConfigureInterface and Identify locate
 * one target through FindTarget, either in the stored database or by a live probe, and act through
 * the interface where it was found. Each public entry builds its interface list with GetInterfaces
 * and closes it before returning normally.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Zalmerio.FctTool.Core
{
    /// <summary>
    /// Locator class use a simple discovery protocol
    /// </summary>
    static class SysLocator
    {
        /// <summary>
        /// Chosen once per Scan. A non-blank subnetBroadcast selects direct or directAuto, and
        /// fromIP and toIP are then not read; otherwise either range bound selects ip, and with
        /// neither the scan stays limited.
        /// </summary>
        private enum BroadcastType
        {
            limited,    // send discovery to limited broadcast 255.255.255.255
            direct,     // send discovery to a direct network broadcast
            directAuto, // uses 255 as host to build directed broadcast
            ip          // directed discovery
        }

        /// <summary>
        /// Discovery method
        /// </summary>
        /// <param name="targetDatabase">list of discovery targets</param>
        /// <param name="searchTimeout">search timeout ms.</param>
        /// <param name="searchSource">only search on this interface, use "a.b.c.d" format</param>
        /// <param name="fromIP">discover target with specific ip xx.xx.xxx.nn (nn &gt;=fromIP </param>
        /// <param name="toIP">to </param>
        /// <param name="subnetBroadcast">null or "" -> use limited broadcast; specified ip -> use specifiec broadcast. In this case the ip parameter 
        /// can be only a valid ip address (or '*'), used tp create directed broadcast </param>
        /// <param name="stopCondition">stop discovery condition "allinterfaces | firstinterface"</param>
        /// <param name="notifier"></param>
        internal static void Scan(TargetDatabase targetDatabase, int searchTimeout, string searchSource,
            string fromIP, string toIP, string subnetBroadcast, string stopCondition, INotifyStatusToClient notifier)
        {
            // fromAddress holds the subnet broadcast in direct mode and the first probed address in
            // ip mode.
            IPAddress fromAddress = null;
            IPAddress toAddress = null;

            var broadcastType = BroadcastType.limited;

            // check ip address format
            if (!string.IsNullOrWhiteSpace(subnetBroadcast))
            {
                // Only the first character is checked, so any value starting with '*' selects
                // directAuto and the rest of the value is ignored.
                if (subnetBroadcast[0] == '*')
                    broadcastType = BroadcastType.directAuto;
                else
                {
                    // A value that does not parse ends the scan before the database is cleared or
                    // any progress is reported.
                    if (!IPAddress.TryParse(subnetBroadcast, out fromAddress))
                    {
                        notifier.PrintMessage(string.Format("Mask {0} is not a valid ip address", subnetBroadcast));
                        return;
                    }

                    broadcastType = BroadcastType.direct;
                }
            }
            // check if typed parameters are right
            else
            {
                if (!string.IsNullOrWhiteSpace(fromIP))
                {
                    if (!IPAddress.TryParse(fromIP, out fromAddress))
                    {
                        notifier.PrintMessage(string.Format("{0} is not a valid ip address", fromIP));
                        return;
                    }
                    broadcastType = BroadcastType.ip;
                }

                // Either bound alone is enough for ip mode; the missing one defaults to 0 or 255
                // for the last octet in the sweep below.
                if (!string.IsNullOrWhiteSpace(toIP))
                {
                    if (!IPAddress.TryParse(toIP, out toAddress))
                    {
                        notifier.PrintMessage(string.Format("{0} is not a valid ip address", toIP));
                        return;
                    }
                    broadcastType = BroadcastType.ip;
                }
            }

            // messages with errors
            List<TargetDescriptor> targetWithErrors = new List<TargetDescriptor>();

            // init progress
            notifier.SetProgress(0, ProgressTriggerType.Init, 0);
            // Progress channel 0 counts stored targets and channel 1 tracks elapsed milliseconds
            // against searchTimeout; both are closed with End after the wait loop.
            notifier.SetProgress(1, ProgressTriggerType.Init, searchTimeout);

            // The database is emptied before searchSource is parsed, so a searchSource that
            // IPAddress.Parse rejects throws with the database already cleared. A null
            // searchSource lets every interface take part; otherwise only the interface whose
            // address equals it sends and receives.
            targetDatabase.Clear();
            IPAddress address = searchSource != null ? IPAddress.Parse(searchSource) : null;

            // create a list of interfaces
            GetInterfaces(out List<UdpInterface> itfs);

            // send discover on interfaces
            foreach (var it in itfs)
            {
                // send on one specific interface?
                if (address != null && !address.Equals(it.Address)) continue;

                switch (broadcastType)
                {
                    case BroadcastType.limited:
                        it.SendDiscover(IPAddress.Broadcast);
                        break;

                    case BroadcastType.direct:
                        it.SendDiscover(fromAddress);
                        break;

                    case BroadcastType.directAuto:
                        it.SendDiscoverLocal();
                        break;

                    case BroadcastType.ip:

                        byte[] ipTemp = new byte[3];
                        byte fromIPEnd;
                        if (fromAddress != null)
                        {
                            ipTemp = fromAddress.GetAddressBytes();
                            fromIPEnd = ipTemp[3];
                        }
                        else fromIPEnd = 0;

                        byte toIPEnd;
                        if (toAddress != null)
                        {
                            ipTemp = toAddress.GetAddressBytes();
                            toIPEnd = ipTemp[3];
                        }
                        else toIPEnd = 255;

                        // The counter is an int so that passing 255 ends the loop; a byte counter
                        // would wrap to 0 and never exceed toIPEnd.
                        for (int i = fromIPEnd; i <= toIPEnd; i++)
                        {
                            ipTemp[3] = (byte)i;
                            it.SendDiscover(new IPAddress(ipTemp));
                        }

                        break;
                }
            }

            List<Socket> bootSockets = new List<Socket>();

            // Elapsed milliseconds at the last progress update, used to throttle the updates
            // below.
            int oldProgressTimeout = 0;

            // wait for an answer
            var sw = Stopwatch.StartNew();
            // Polls every selected interface without sleeping until searchTimeout ms have passed;
            // the inner loop drains every reply Receive has for one interface before moving to the
            // next.
            while (sw.Elapsed.TotalMilliseconds < searchTimeout)
            {
                // receive on each interface
                foreach (var it in itfs)
                {
                    if (address != null && !address.Equals(it.Address)) continue;

                    while (it.Receive(out TargetDescriptor targetReceived, out bool isValidIP))
                    {
                        // A true result with a null descriptor is skipped, and reading continues.
                        if (targetReceived == null) continue;

                        if (isValidIP)
                        {
                            // A reply flagged as a valid IP is matched to a pending entry by raw
                            // MAC bytes and address string. The pending entry, not the new reply,
                            // is stored after its IP configuration fields are copied over. A reply
                            // with no pending match is dropped.
                            foreach (var target in targetWithErrors)
                            {
                                if (!StructuralComparisons.StructuralEqualityComparer.Equals(target.MacAddressRaw,
                                    targetReceived.MacAddressRaw) ||
                                    target.Address != targetReceived.Address)
                                {
                                    continue;
                                }

                                target.IPUseDHCP = targetReceived.IPUseDHCP;
                                target.IPAddress = targetReceived.IPAddress;
                                target.IPSubnetMask = targetReceived.IPSubnetMask;
                                target.IPGateway = targetReceived.IPGateway;
                                targetDatabase.Add(target);
                                notifier.SetProgress(0, ProgressTriggerType.Change, targetDatabase.Count - 1);
                                // Removing from targetWithErrors inside its own foreach works only
                                // because the break below ends the enumeration right after.
                                targetWithErrors.Remove(target);
                                targetReceived.BootRunning = false;

                                // An asynchronous TCP connect to the debug port is started for the
                                // stored target, and ConnectedToBootPortCallback sets its
                                // BootRunning if the connect succeeds. The socket is kept so the
                                // cleanup after the wait loop can close it.
                                var connData = new ConnectedData
                                {
                                    SocketItem = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp),
                                    Device = target
                                };
                                bootSockets.Add(connData.SocketItem);
                                connData.SocketItem.BeginConnect(targetReceived.AddressRaw, TargetConstants.DebugPort, ConnectedToBootPortCallback, connData);
                                break;
                            }
                        }
                        else
                        {
                            // Each reply not flagged as a valid IP becomes a pending entry and
                            // triggers a get-ip request to its address and MAC. A device that
                            // answers twice is added twice, and only the first entry can be
                            // matched.
                            targetWithErrors.Add(targetReceived);
                            it.SendGetIp(targetReceived.AddressRaw, targetReceived.MacAddressRaw, 0);
                        }
                    }
                }

                // try to not consume all advanced time
                if ((int)sw.Elapsed.TotalMilliseconds - oldProgressTimeout > 200)
                {
                    // Channel 1 progress is pushed only after more than 200 ms have passed since
                    // the last update, not on every pass of the busy loop.
                    notifier.SetProgress(1, ProgressTriggerType.Change, (int)sw.Elapsed.TotalMilliseconds);
                    oldProgressTimeout = (int)sw.Elapsed.TotalMilliseconds;
                }
            }

            // targets that does not respond to get an ip
            foreach (var target in targetWithErrors)
            {
                // Pending entries whose configuration reply never came are still stored, with this
                // error and no IP configuration.
                target.Error = "Device doesn't respond, probably it's unreachable";
                targetDatabase.Add(target);
                notifier.SetProgress(0, ProgressTriggerType.Change, targetDatabase.Count - 1);
            }

            foreach (var socket in bootSockets)
            {
                // Sockets whose connect has not finished are closed too; for those, the callback
                // returns early if EndConnect throws.
                socket.Close();
            }

            notifier.SetProgress(0, ProgressTriggerType.End, targetDatabase.Count);
            notifier.SetProgress(1, ProgressTriggerType.End, searchTimeout);

            notifier.PrintMessage($"Discovered {targetDatabase.Count} devices on {itfs.Count} interfaces");
            // Duplicate checks run only after every target, including the unanswered ones, is in
            // the database.
            AnalyzeTargets(targetDatabase);

            foreach (var it in itfs)
                it.Close();
        }

        /// <summary>
        /// Carries the socket and the stored target through the BeginConnect state argument into
        /// the callback.
        /// </summary>
        class ConnectedData
        {
            public TargetDescriptor Device { get; set; }
            public Socket SocketItem { get; set; }
        }

        /// <summary>
        /// May run while Scan is still polling. A connect that fails in EndConnect, whether refused
        /// or ended by the socket being closed, leaves BootRunning as it was.
        /// </summary>
        private static void ConnectedToBootPortCallback(IAsyncResult ar)
        {
            ConnectedData conn = (ConnectedData)ar.AsyncState;

            // we want to connect and go away
            try
            {
                conn.SocketItem.EndConnect(ar);
            }
            catch
            {
                return;
            }

            // On success the socket is closed at once; the only thing recorded is that the port
            // accepted a connection.
            if (conn.SocketItem.Connected)
            {
                conn.Device.BootRunning = true;
                conn.SocketItem.Close();
            }
            else conn.Device.BootRunning = false;
        }

        /// <summary>
        /// Configure target
        /// </summary>
        /// <param name="targetDatabase"></param>
        /// <param name="targetAddress"></param>
        /// <param name="useDHCP"></param>
        /// <param name="newAddress"></param>
        /// <param name="newSubnet"></param>
        /// <param name="newGateway"></param>
        /// <param name="searchSource"></param>
        /// <param name="notifier"></param>
        internal static void ConfigureInterface(TargetDatabase targetDatabase, string targetAddress, bool useDHCP,
            string newAddress, string newSubnet, string newGateway, string searchSource,
                INotifyStatusToClient notifier)
        {
            // The interface that FindTarget returns comes from this fresh list, so ConfigureTarget
            // goes out through the same local address on which the target was found.
            GetInterfaces(out List<UdpInterface> itfs);

            UdpInterface it;
            TargetDescriptor target = FindTarget(targetAddress, searchSource, out it, targetDatabase, itfs, notifier);
            if (target != null)
            {
                // read target IP configuration (DHCP/Static)
                if (string.IsNullOrWhiteSpace(newAddress) || string.IsNullOrWhiteSpace(newSubnet) || string.IsNullOrWhiteSpace(newGateway))
                {
                    // The device is queried only when some new value is missing and the target's
                    // stored IPAddress is blank; otherwise the stored values are used as they are.
                    if (target.IsNotValidIPConfiguration)
                    {
                        TargetDescriptor result = GetIPConfiguration(it, target.AddressRaw,
                            target.MacAddressRaw, notifier);
                        if (result != null)
                        {
                            target.IPAddress = result.IPAddress;
                            target.IPGateway = result.IPGateway;
                            target.IPSubnetMask = result.IPSubnetMask;
                            target.IPUseDHCP = result.IPUseDHCP;
                        }
                        else
                        {
                            notifier.PrintMessage("Unable to read the parameters present in the device. Please provide all the parameters.");
                            target = null;
                        }
                    }
                }

                if (target != null)
                {
                    // Each value not given (null) falls back to the target's stored value; if both
                    // are null, IPAddress.Parse throws ArgumentNullException.
                    var targetAddr = IPAddress.Parse(newAddress ?? target.IPAddress);
                    var targetSubnet = IPAddress.Parse(newSubnet ?? target.IPSubnetMask);
                    var targetGw = IPAddress.Parse(newGateway ?? target.IPGateway);

                    // useDHCP is sent together with the three addresses; the boolean result only
                    // selects which message is printed.
                    if (it.ConfigureTarget(target.AddressRaw, target.MacAddressRaw, targetAddr,
                        targetSubnet, targetGw, useDHCP))
                    {
                        notifier.PrintMessage($"Device '{targetAddress}' successfull configured");
                    }
                    else notifier.PrintMessage($"Error configuring device '{targetAddress}'");
                }
            }
            else
            if (searchSource != null && it == null && targetDatabase.Count == 0)
            {
                // Reached when no target was found. This extra message is printed only when the
                // database is empty, a local interface was named, and no interface was matched.
                notifier.PrintMessage($"Local interface '{searchSource}' not found");
            }

            foreach (var p in itfs)
                p.Close();
        }

        /// <summary>
        /// Send identification message over the network through specific interface
        /// </summary>
        /// <param name="targets">targets list</param>
        /// <param name="address">target address</param>
        /// <param name="localInterface">interface address</param>
        /// <param name="notifier"></param>
        internal static void Identify(TargetDatabase targets, string address, string localInterface, INotifyStatusToClient notifier)
        {
            // Uses the same lookup as ConfigureInterface, then asks the found interface to send
            // the identification to the target; nothing is printed when IdentifyTarget returns
            // false.
            GetInterfaces(out List<UdpInterface> itfs);
            UdpInterface it;

            TargetDescriptor target = FindTarget(address, localInterface, out it, targets, itfs, notifier);
            if (target != null)
            {
                if (it.IdentifyTarget(target))
                {
                    notifier.PrintMessage("Identification successfull sent.");
                }
            }

            foreach (var p in itfs)
                p.Close();
        }

        /// <summary>
        /// Analyze the devices and write errors
        /// </summary>
        /// <param name="targets"></param>
        internal static void AnalyzeTargets(TargetDatabase targets)
        {
            // Two passes flag clashes: the first by the Address string, the second by the
            // MacAddress string. The first holder of a value and every later target with the same
            // value get the error, so three targets sharing an address are all flagged. A target
            // clashing on both keeps the MAC message, because the second pass overwrites Error. A
            // null Address or MacAddress makes the dictionary throw.
            Dictionary<string, TargetDescriptor> firstHolders = new Dictionary<string, TargetDescriptor>();
            TargetDescriptor o;
            foreach (TargetDescriptor d in targets.Targets)
            {
                if (firstHolders.TryGetValue(d.Address, out o))
                {
                    o.Error = d.Error = "duplicated ip address";
                }
                else
                {
                    firstHolders.Add(d.Address, d);
                }
            }

            firstHolders.Clear();

            foreach (TargetDescriptor d in targets.Targets)
            {
                if (firstHolders.TryGetValue(d.MacAddress, out o))
                {
                    o.Error = d.Error = "duplicated mac address";
                }
                else
                {
                    firstHolders.Add(d.MacAddress, d);
                }
            }
        }

        /// <summary>
        /// Read network interfaces up
        /// </summary>
        /// <param name="itfs">list of network interface on a machine</param>
        private static void GetInterfaces(out List<UdpInterface> itfs)
        {
            // Only interfaces that are Up and of an Ethernet or 802.11 type are used. Each unicast
            // address on them gets its own UdpInterface, so an adapter with two addresses appears
            // twice. An address whose UdpInterface constructor throws is left out without any
            // message.
            itfs = new List<UdpInterface>();

            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface networkInterface in interfaces)
            {
                // uses only connected interfaces
                if (networkInterface.OperationalStatus != OperationalStatus.Up)
                    continue;

                switch (networkInterface.NetworkInterfaceType)
                {
                    case NetworkInterfaceType.Ethernet: // 10 MBPS
                    case NetworkInterfaceType.FastEthernetT: // 100 MBPS
                    case NetworkInterfaceType.FastEthernetFx: // 100 MBPS
                    case NetworkInterfaceType.Wireless80211: // Wireless
                    case NetworkInterfaceType.GigabitEthernet: // 1G MBPS

                        foreach (UnicastIPAddressInformation ip in networkInterface.GetIPProperties().UnicastAddresses)
                        {
                            if (ip.IPv4Mask == IPAddress.Any) continue;

                            try
                            {
                                itfs.Add(new UdpInterface(ip.Address, ip.IPv4Mask));
                            }
                            catch
                            {
                                // ignored
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// search for a local interface
        /// </summary>
        /// <param name="address">address of interface</param>
        /// <param name="itfs">list of interfaces to search</param>
        /// <param name="notifier"></param>
        /// <returns></returns>
        private static UdpInterface FindInterface(IPAddress address, List<UdpInterface> itfs, INotifyStatusToClient notifier)
        {
            // Returns the first interface whose address equals the given one, or prints a
            // not-found message and returns null.
            UdpInterface it = null;

            foreach (var p in itfs)
            {
                if (address.Equals(p.Address))
                {
                    it = p;
                    break;
                }
            }

            if (it == null)
                notifier.PrintMessage($"Local interface '{address}' not found.");

            return it;
        }

        /// <summary>
        /// Read ip configuration of device
        /// </summary>
        /// <param name="it"></param>
        /// <param name="targetAddress"></param>
        /// <param name="targetMacAddress"></param>
        /// <param name="notifier"></param>
        /// <returns></returns>
        private static TargetDescriptor GetIPConfiguration(UdpInterface it, IPAddress targetAddress, 
            byte[] targetMacAddress, INotifyStatusToClient notifier)
        {
            // Sends one get-ip request and polls Receive for up to 2000 ms without sleeping. The
            // first reply flagged as a valid IP is returned, whichever device sent it, while
            // replies not so flagged are read and dropped. Null means no such reply arrived in
            // time.
            it.SendGetIp(targetAddress, targetMacAddress, 0);
            notifier.PrintMessage("Read device ip configuration");

            // wait response for 2000 ms
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalMilliseconds < 2000)
            {
                if (it.Receive(out TargetDescriptor targetReceived, out bool isValidIP))
                {
                    if (targetReceived != null)
                    {
                        if (isValidIP)
                        {
                            return targetReceived;
                        }
                    }
                }
            }

            notifier.PrintMessage($"The device does not respond.");
            return null;
        }

        /// <summary>
        /// An probe for a specific ip address
        /// </summary>
        /// <param name="it"></param>
        /// <param name="address"></param>
        /// <param name="notifier"></param>
        /// <returns></returns>
        private static TargetDescriptor DiscoverTarget(UdpInterface it, IPAddress address, INotifyStatusToClient notifier)
        {
            // Mirrors GetIPConfiguration for discover: the first reply not flagged as a valid IP
            // within 2000 ms is returned, from any sender, and the interface address is printed
            // before the wait.
            it.SendDiscover(address);
            notifier.PrintMessage(string.Format("Search device through interface '{0}'.",
                it.Address));

            // wait response for 2000 ms
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalMilliseconds < 2000)
            {
                if (it.Receive(out TargetDescriptor targetReceived, out bool isValidIP))
                {
                    if (targetReceived != null)
                    {
                        if (!isValidIP)
                        {
                            return targetReceived;
                        }
                    }
                }
            }

            notifier.PrintMessage($"The device does not respond.");
            return null;
        }

        /// <summary>
        /// Send probe for a specific mac address
        /// </summary>
        /// <param name="it"></param>
        /// <param name="macAddress"></param>
        /// <param name="notifier"></param>
        /// <returns></returns>
        private static TargetDescriptor DiscoverTarget(UdpInterface it, byte[] macAddress, INotifyStatusToClient notifier)
        {
            it.SendDiscover(IPAddress.Broadcast);
            notifier.PrintMessage(string.Format("Search device through interface '{0}'.",
                it.Address));

            // wait response for 2000 ms
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalMilliseconds < 2000)
            {
                if (it.Receive(out TargetDescriptor targetReceived, out bool isValidIP))
                {
                    if (targetReceived != null)
                    {
                        if (!isValidIP && StructuralComparisons.StructuralEqualityComparer.Equals(targetReceived.MacAddressRaw, macAddress))
                        {
                            return targetReceived;
                        }
                    }
                }
            }
            
            notifier.PrintMessage("Device not found.");
            return null;
        }

        /// <summary>
        /// Search for a  target that I want to configure.
        /// </summary>
        /// <param name="address"></param>
        /// <param name="localInterface"></param>
        /// <param name="it"></param>
        /// <param name="targets"></param>
        /// <param name="itfs"></param>
        /// <param name="notifier"></param>
        /// <returns></returns>
        private static TargetDescriptor FindTarget(string address, string localInterface, 
            out UdpInterface it, TargetDatabase targets,  List<UdpInterface> itfs, INotifyStatusToClient notifier)
        {
            // obligatory: address (ip or mac)
            IPAddress targetAddress = null;
            // The address is tried as an IP first. Only if IPAddress.Parse throws is it read as a
            // MAC of six hex bytes split on ':' or ' ', as in 00:1A:2B:3C:4D:5E. At most one of
            // targetAddress and targetMacAddress is therefore set, and a six-part value containing
            // a bad hex byte makes byte.Parse throw out of FindTarget.
            byte[] targetMacAddress = null;

            it = null;

            if (address != null)
            {
                try
                {
                    targetAddress = IPAddress.Parse(address);
                }
                catch
                {
                    string[] m = address.Split(new char[] { ':', ' ' });

                    if (m.Length == 6)
                    {
                        targetMacAddress = new byte[6];
                        for (int i = 0; i < 6; i++)
                        {
                            targetMacAddress[i] = byte.Parse(m[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                        }
                    }
                }
            }

            // miss mac address / ip address param
            if (targetAddress == null && targetMacAddress == null)
            {
                notifier.PrintMessage("Please specify ip address or mac address.");
                return null;
            }

            IPAddress srcAddress = null;
            if (localInterface != null)
            {
                try
                {
                    srcAddress = IPAddress.Parse(localInterface);
                }
                catch
                {
                    // A value that is not an address names no local interface.
                    notifier.PrintMessage($"Local interface '{localInterface}' not found.");
                    return null;
                }
            }

            // config target directly
            if (targets.Count == 0)
            {
                TargetDescriptor target = null;
                // target ip specified
                if (targetAddress != null)
                {
                    // both ip and mac specified
                    if (targetMacAddress != null)
                    {
                        // if any interface specified, search the indicated interface
                        if (srcAddress != null)
                        {
                            it = FindInterface(srcAddress, itfs, notifier);
                            if (it != null) target = GetIPConfiguration(it, targetAddress, targetMacAddress, notifier);
                        }
                        // search mac address in any interface
                        else
                        {
                            // search all available interfaces
                            foreach (UdpInterface itf in itfs)
                            {
                                target = GetIPConfiguration(itf, targetAddress, targetMacAddress, notifier);
                                if (target != null)
                                {
                                    it = itf;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        if (srcAddress != null)
                        {
                            it = FindInterface(srcAddress, itfs, notifier);
                            if (it != null) target = DiscoverTarget(it, targetAddress, notifier);
                        }
                        else
                        {
                            // search all available interfaces
                            foreach (UdpInterface itf in itfs)
                            {
                                // it is set only for the interface that produced a reply, so a
                                // failed search leaves it null.
                                target = DiscoverTarget(itf, targetAddress, notifier);
                                if (target != null)
                                {
                                    it = itf;
                                    break;
                                }
                            }
                        }
                    }
                }
                else if (targetMacAddress != null)
                {
                    // if any interface specified, search the indicated interface
                    if (srcAddress != null)
                    {
                        it = FindInterface(srcAddress, itfs, notifier);
                        if (it != null)
                            target = DiscoverTarget(it, targetMacAddress, notifier);
                    }
                    // search mac address in any interface
                    else
                    {
                        // search all available interfaces
                        foreach (UdpInterface itf in itfs)
                        {
                            target = DiscoverTarget(itf, targetMacAddress, notifier);
                            if (target != null)
                            {
                                it = itf;
                                break;
                            }
                        }
                    }
                }

                if (target != null)
                {
                    // The live result is returned as soon as a probe succeeds; a failed probe
                    // falls through to the final return of null.
                    notifier.PrintMessage(string.Format("Found device '{0}' ip='{1}' mac='{2}' interface='{3}'",
                        target.Name, target.Address, target.MacAddress, target.LocalAddress));

                    return target;
                }
            }
            // config target from a target list
            else
            {
                // With a populated database no probe is sent. Stored targets are matched by plain
                // string equality, so a MAC must be given in the same text form as the stored
                // MacAddress. Every given criterion, the address and the local interface, must
                // match.
                List<TargetDescriptor> targetdesc = new List<TargetDescriptor>();
                foreach (TargetDescriptor item in targets.Targets)
                {
                    // && binds tighter than ||, so each line is a separate test that a criterion
                    // was given but differs.
                    if (targetAddress != null && address != item.Address ||
                        targetMacAddress != null && address != item.MacAddress ||
                        localInterface != null && localInterface != item.LocalAddress) continue;

                    targetdesc.Add(item);
                }

                // Exactly one match is required; two or more ask the user to narrow the choice.
                if (targetdesc.Count > 1)
                {
                    notifier.PrintMessage(string.Format("{0} device founds, specify which device to configure.", targetdesc.Count));
                    return null;
                }
                if (targetdesc.Count == 0)
                {
                    notifier.PrintMessage("device not found.");
                    return null;
                }

                // The stored LocalAddress must parse as an IP, or this throws. A target whose
                // interface is no longer listed is not returned.
                it = FindInterface(IPAddress.Parse(targetdesc[0].LocalAddress), itfs, notifier);
                return it != null ? targetdesc[0] : null;
            }

            return null;
        }
        
        /// <summary>
        /// To avoid duplicate same code
        /// </summary>
        /// <param name="targets"></param>
        /// <param name="itfs"></param>
        /// <param name="address"></param>
        /// <param name="localInterface"></param>
        /// <param name="notifier"></param>
        /// <param name="it"></param>
        /// <returns></returns>
        private static TargetDescriptor GetTargetConfiguration(TargetDatabase targets,
            List<UdpInterface> itfs, string address, string localInterface, INotifyStatusToClient notifier, out UdpInterface it)
        {
            // Runs the same lookup as FindTarget, then fills in the IP configuration from the
            // device when the stored IPAddress is blank. It returns null if the device does not
            // answer, and it then still holds the interface that FindTarget found.
            TargetDescriptor target = FindTarget(address, localInterface, out it, targets, itfs, notifier);
            if (target != null && target.IsNotValidIPConfiguration)
            {
                TargetDescriptor targetConf = GetIPConfiguration(it, target.AddressRaw,
                    target.MacAddressRaw, notifier);
                if (targetConf != null)
                {
                    target.IPAddress = targetConf.IPAddress;
                    target.IPGateway = targetConf.IPGateway;
                    target.IPSubnetMask = targetConf.IPSubnetMask;
                    target.IPUseDHCP = targetConf.IPUseDHCP;
                }
                else
                {
                    target = null;
                }
            }

            return target;
        }
    }
}
