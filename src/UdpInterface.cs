/*
 * Finds and configures targets on one local IPv4 interface using a small UDP request/reply
 * protocol on a fixed port. The constructor binds a broadcast-enabled socket and prebuilds a
 * 27-byte header in dataToSend. Every send method patches that header in place (flags, target MAC,
 * method) before sending, so calls on one instance must not overlap. Discover goes out by unicast
 * or subnet broadcast, and Receive polls for replies without blocking and decodes their
 * type-length-value entries. ConfigureTarget and IdentifyTarget send a request and then block for
 * up to two seconds for a matching reply.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Zalmerio.FctTool.Core
{
  /// <summary>
  /// Basic UDP primitives and constants to search targets.
  /// </summary>
  internal class UdpInterface
  {
    #region Fields

    /// <summary>
    /// Used as both the local and the remote port of every datagram.
    /// </summary>
    private const int UdapPort = 0x4578;
    private const short UdapTypeUcp = unchecked((short)0xC001);
    private const int UapClassUcp = 0x00010001;
    private const short UcpMethodDiscover = 1;
    private const short UcpMethodGetIp = 2;
    private const short UcpMethodSetIp = 3;
    private const short UcpMethodIdentify = 0x100;

    private Socket socket;
    /// <summary>
    /// Used both to build the broadcast address and to decide whether a target is on the local
    /// subnet.
    /// </summary>
    private IPAddress ipv4Mask;
    /// <summary>
    /// This interface's eight-byte address block, made of 0, 2, the four IPv4 bytes and the port in
    /// network order. Requests carry it at bytes 8–15, and replies must start with it.
    /// </summary>
    private byte[] clientAddress;
    /// <summary>
    /// Shared request header: bytes 0–7 and 25–26 change with each request, and the rest is set
    /// once here.
    /// </summary>
    private byte[] dataToSend;

    #endregion Fields

    #region Constructor

    /// <summary>
    /// Initializes a new instance of the <see cref="UdpInterface"/> class.
    /// </summary>
    /// <param name="ip">The local IP address used for this UDP communication instance.</param>
    /// <param name="mask">IPv4 network mask.</param>
    public UdpInterface(IPAddress ip, IPAddress mask)
    {
      Address = ip;
      ipv4Mask = mask;

      // Binding to the fixed port on this address makes replies sent back to that port arrive on
      // this socket.
      var localEp = new IPEndPoint(Address, UdapPort);
      socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
      socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
      // DontRoute keeps sends to directly connected hosts, never through a gateway.
      socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontRoute, 1);
      socket.Bind(localEp);

      // Prepare the client address
      clientAddress = new byte[8];
      clientAddress[0] = 0;
      clientAddress[1] = 2;
      Buffer.BlockCopy(ip.GetAddressBytes(), 0, clientAddress, 2, 4);
      // HostToNetworkOrder writes the port big-endian on any host, so 0x4578 becomes 0x45 0x78.
      Buffer.BlockCopy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)UdapPort)), 0, clientAddress, 6, 2);

      // Prepare xmit buffer
      dataToSend = new byte[27];
      // Header layout: bytes 0–1 are flags, 2–7 the target MAC, 8–15 clientAddress, 16–17 the
      // UcpMethodIdentify value, 18–19 the type, 20 a one, 21–24 the class and 25–26 the method.
      Buffer.BlockCopy(clientAddress, 0, dataToSend, 8, 8);
      Buffer.BlockCopy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(UcpMethodIdentify)), 0, dataToSend, 16, 2);
      Buffer.BlockCopy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(UdapTypeUcp)), 0, dataToSend, 18, 2);
      dataToSend[20] = 1;
      Buffer.BlockCopy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(UapClassUcp)), 0, dataToSend, 21, 4);
    }

    /// <summary>
    /// Finalizes an instance of the <see cref="UdpInterface"/> class.
    /// </summary>
    ~UdpInterface()
    {
      // Closes only the socket; callers finishing earlier can call Close themselves.
      Close();
    }

    #endregion Constructor

    #region Properties

    /// <summary>
    /// Gets IP address of the local interface.
    /// </summary>
    /// <value>The IP address of this local interface.</value>
    public IPAddress Address { get; private set; }

    #endregion Properties

    #region Methods

    /// <summary>
    /// Determines whether the specified arrays are equal.
    /// </summary>
    /// <param name="a1">The first array.</param>
    /// <param name="a2">The second array.</param>
    /// <param name="len">The number of bytes to compare.</param>
    /// <returns>True if the content is the same, false otherwise.</returns>
    public static bool Equals(byte[] a1, byte[] a2, int len)
    {
      // The same array, or two nulls, counts as equal; otherwise both arrays must hold at least
      // len bytes and match in the first len, so with len 0 any two non-null arrays are equal.
      if (a1 == a2)
      {
        return true;
      }

      if (a1 != null && a2 != null)
      {
        if (a1.Length < len || a2.Length < len)
        {
          return false;
        }

        for (int f = 0; f < len; f++)
        {
          if (a1[f] != a2[f])
          {
            return false;
          }
        }

        return true;
      }

      return false;
    }

    /// <summary>
    /// Gets the broadcast IP address of the current network for an interface.
    /// </summary>
    /// <param name="ip">Local IP address.</param>
    /// <param name="mask">Local network mask.</param>
    /// <param name="broadcast">The broadcast address to use to send datagrams by this interface.</param>
    /// <returns>True if the pair IP/mask is valid, false otherwise.</returns>
    public static bool GetBroadcastAddress(IPAddress ip, IPAddress mask, out IPAddress broadcast)
    {
      byte[] addrBytes = ip.GetAddressBytes();
      byte[] maskBytes = mask.GetAddressBytes();

      if (addrBytes.Length != maskBytes.Length)
      {
        broadcast = null;
        return false;
      }

      byte[] broadBytes = new byte[addrBytes.Length];
      for (int i = 0; i < broadBytes.Length; i++)
      {
        broadBytes[i] = (byte)(addrBytes[i] | (maskBytes[i] ^ 0xFF));
      }

      broadcast = new IPAddress(broadBytes);
      return true;
    }

    /// <summary>
    /// Closes the connection
    /// </summary>
    public void Close()
    {
      // A second call does nothing, and the finalizer calls it as well.
      if (socket != null)
      {
        socket.Close();
        socket = null;
      }
    }

    /// <summary>
    /// Sends a unicast UDP UCP message of type Discover.
    /// </summary>
    /// <param name="address">Where to send the datagram.</param>
    public void SendDiscover(IPAddress address)
    {
      // Receive ignores datagrams whose byte 0 has this low bit set. Bytes 2–7 are not touched, so
      // they keep any MAC written by an earlier GetIp, SetIp or Identify request.
      dataToSend[0] = 1;
      dataToSend[1] = 0;
      Buffer.BlockCopy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(UcpMethodDiscover)), 0, dataToSend, 25, 2);
      socket.SendTo(dataToSend, 0, 27, SocketFlags.None, new IPEndPoint(address, UdapPort));
    }

    /// <summary>
    /// Sends a broadcast UDP UCP message of type Discover.
    /// </summary>
    public void SendDiscoverLocal()
    {
      IPAddress broadcast;
      // Nothing is sent when the address and mask pair is rejected.
      if (UdpInterface.GetBroadcastAddress(Address, ipv4Mask, out broadcast))
      {
        dataToSend[0] = 1;
        dataToSend[1] = 0;
        Buffer.BlockCopy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(UcpMethodDiscover)), 0, dataToSend, 25, 2);
        socket.SendTo(dataToSend, 0, 27, SocketFlags.None, new IPEndPoint(broadcast, UdapPort));
      }
    }

    /// <summary>
    /// Gets the endpoint to reach the target.
    /// </summary>
    /// <param name="address">The target IP address.</param>
    /// <param name="port">The port to use.</param>
    /// <returns>IP endpoint to communicate.</returns>
    private IPEndPoint EndPointToReachTarget(IPAddress address, int port)
    {
      byte[] localAddr = Address.GetAddressBytes();
      byte[] localMask = ipv4Mask.GetAddressBytes();
      List<byte> localNet = new List<byte>();
      for (int iAddr = 0; iAddr < localAddr.Length; iAddr++)
      {
        localNet.Add((byte)(localAddr[iAddr] & localMask[iAddr]));
      }

      byte[] destAddr = address.GetAddressBytes();
      List<byte> destNet = new List<byte>();
      for (int iAddr = 0; iAddr < destAddr.Length; iAddr++)
      {
        destNet.Add((byte)(destAddr[iAddr] & localMask[iAddr]));
      }

      for (int iAddr = 0; iAddr < destAddr.Length; iAddr++)
      {
        if (localNet[iAddr] != destNet[iAddr])
        {
          return new IPEndPoint(IPAddress.Broadcast, port);
        }
      }

      return new IPEndPoint(address, port);
    }

    /// <summary>
    /// Sends a GetIp datagram.
    /// </summary>
    /// <param name="address">The target IP address or broadcast address.</param>
    /// <param name="macAddress">MAC address to update.</param>
    /// <param name="macOffset">Offset of the MAC address in the MAC address array.</param>
    public void SendGetIp(IPAddress address, byte[] macAddress, int macOffset)
    {
      dataToSend[0] = 0;
      dataToSend[1] = 1;
      // Six MAC bytes are copied from macOffset, so the array must hold at least macOffset + 6
      // bytes.
      Buffer.BlockCopy(macAddress, macOffset, dataToSend, 2, 6);
      Buffer.BlockCopy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(UcpMethodGetIp)), 0, dataToSend, 25, 2);
      var netEp = EndPointToReachTarget(address, UdapPort);
      // Send errors are swallowed, so a lost request only means no reply reaches Receive.
      try
      {
        socket.SendTo(dataToSend, 0, 27, SocketFlags.None, netEp);
      }
      catch
      {
      }
    }

    /// <summary>
    /// Receives a datagram.
    /// </summary>
    /// <param name="target">Target if the datagram received is correct.</param>
    /// <param name="getIp">True if it is a response to a GetIp method.</param>
    /// <returns>True if there is an incomming datagram, false otherwise.</returns>
    public bool Receive(out TargetDescriptor target, out bool getIp)
    {
      // Returns false only when nothing is waiting. Otherwise one datagram is read and true is
      // returned even when it is invalid, in which case target stays null.
      target = null;
      getIp = false;
      int avail;
      try
      {
        avail = socket.Available;
      }
      catch (Exception)
      {
        avail = 0;
      }

      if (avail > 0)
      {
        // Available can cover more than one datagram, so the buffer is large enough for the next
        // one.
        byte[] buffer = new byte[avail];
        EndPoint remote = new IPEndPoint(IPAddress.Any, UdapPort);
        int received;
        try
        {
          received = socket.ReceiveFrom(buffer, ref remote);
        }
        catch (Exception)
        {
          received = 0;
        }

        // A reply needs the full 27-byte header and a clear low bit in byte 0, which excludes
        // Discover requests whose byte 0 is 1.
        if (received > 26 && (buffer[0] & 1) == 0)
        {
          // The reply must start with this interface's clientAddress and carry the request type
          // and class, and its sender block follows with the MAC at bytes 10–15.
          if (Equals(clientAddress, buffer, 8)
            && (IPAddress.NetworkToHostOrder(BitConverter.ToInt16(buffer, 18)) == UdapTypeUcp)
            && (IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, 21)) == UapClassUcp))
          {
            short method = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(buffer, 25));
            switch (method)
            {
              case UcpMethodDiscover:
                // At least 30 bytes leave room for one entry after the header.
                if (received > 29)
                {
                  target = new TargetDescriptor();

                  byte tlvType;
                  byte tlvLen = 0;
                  // Each entry is a type byte, a length byte and the value, and the loop needs two
                  // header bytes left. When a value would run past the data, continue still adds
                  // its length to iPos, which ends the loop. For example, 02 03 'A' 'B' 'C' at 27
                  // sets Name to "ABC" and moves to 32.
                  for (int iPos = 27; iPos + 1 < received; iPos += tlvLen)
                  {
                    tlvType = buffer[iPos++];
                    tlvLen = buffer[iPos++];
                    if (iPos + tlvLen > received)
                    {
                      continue;
                    }

                    switch (tlvType)
                    {
                      case 2: // Name
                        target.Name = Encoding.ASCII.GetString(buffer, iPos, tlvLen);
                        break;

                      case 3: // Version
                        target.Type = Encoding.ASCII.GetString(buffer, iPos, tlvLen);
                        break;
                      default:
                        break;
                    }
                  }

                  // The remaining fields are filled only when both Name and Type are present;
                  // otherwise the target returned holds just those strings.
                  if (!(string.IsNullOrWhiteSpace(target.Type) || string.IsNullOrWhiteSpace(target.Name)))
                  {
                    target.MacAddressRaw = new byte[6];
                    Array.Copy(buffer, 10, target.MacAddressRaw, 0, 6);
                    target.MacAddress = string.Format("{0:x2}:{1:x2}:{2:x2}:{3:x2}:{4:x2}:{5:x2}", buffer[10], buffer[11], buffer[12], buffer[13], buffer[14], buffer[15]);
                    target.AddressRaw = ((IPEndPoint)remote).Address;
                    target.Address = target.AddressRaw.ToString();
                    target.LocalAddress = Address.ToString();

                    // Type text such as "1234(5)[6]" gives SerialNumber 1234, HWRevision 5 and
                    // Switch 6. When '(' is missing or at index 0, none of these is set, and a
                    // non-numeric part becomes 0.
                    int pos;
                    if ((pos = target.Type.IndexOf('(')) > 0)
                    {
                      int itmp;
                      if (int.TryParse(target.Type.Substring(0, pos), out itmp))
                      {
                        target.SerialNumber = itmp;
                      }
                      else
                      {
                        target.SerialNumber = 0;
                      }

                      int pos2 = target.Type.IndexOf(')', pos);
                      if (pos2 > pos + 1)
                      {
                        if (int.TryParse(target.Type.Substring(pos + 1, pos2 - pos - 1), out itmp))
                        {
                          target.HWRevision = itmp;
                        }
                        else
                        {
                          target.HWRevision = 0;
                        }

                        pos = target.Type.IndexOf('[', pos2);
                        if (pos > pos2)
                        {
                          pos2 = target.Type.IndexOf(']', pos);
                          if (pos2 > pos + 1)
                          {
                            if (int.TryParse(target.Type.Substring(pos + 1, pos2 - pos - 1), out itmp))
                            {
                              target.Switch = itmp;
                              // Leaves the method switch, the same exit as the break after this
                              // block.
                              break;
                            }
                            else
                            {
                              target.Switch = 0;
                              break;
                            }
                          }
                        }
                      }
                    }
                  }
                }

                break;

              case UcpMethodGetIp:
                if (received > 29)
                {
                  target = new TargetDescriptor();

                  byte tlvType;
                  byte tlvLen = 0;
                  // Shared scratch space: each address entry copies four bytes into it whatever
                  // its length byte says.
                  byte[] tlvValue = new byte[4];
                  IPAddress addr;
                  for (int iPos = 27; iPos + 1 < received; iPos += tlvLen)
                  {
                    tlvType = buffer[iPos++];
                    tlvLen = buffer[iPos++];
                    if (iPos + tlvLen > received)
                    {
                      continue;
                    }

                    switch (tlvType)
                    {
                      case 4: // UseDHCP
                        // A nonzero first value byte means DHCP is on.
                        target.IPUseDHCP = buffer[iPos] != 0;
                        break;

                      case 5: // Address
                        Array.Copy(buffer, iPos, tlvValue, 0, 4);
                        addr = new IPAddress(tlvValue);
                        target.IPAddress = addr.ToString();
                        break;

                      case 6: // SubnetMask
                        Array.Copy(buffer, iPos, tlvValue, 0, 4);
                        addr = new IPAddress(tlvValue);
                        target.IPSubnetMask = addr.ToString();
                        break;

                      case 7: // Gateway
                        Array.Copy(buffer, iPos, tlvValue, 0, 4);
                        addr = new IPAddress(tlvValue);
                        target.IPGateway = addr.ToString();
                        break;
                      default:
                        break;
                    }
                  }

                  target.MacAddressRaw = new byte[6];
                  Array.Copy(buffer, 10, target.MacAddressRaw, 0, 6);
                  target.AddressRaw = ((IPEndPoint)remote).Address;
                  target.Address = target.AddressRaw.ToString();
                  // Lets the caller tell a GetIp reply from a Discover reply; unlike Discover, the
                  // target is returned even when no entry was recognised.
                  getIp = true;
                }

                break;
              default:
                break;
            }
          }
        }

        return true;
      }

      return false;
    }

    /// <summary>
    /// Configure the IP parameters of the target.
    /// </summary>
    /// <param name="address">The target IP address.</param>
    /// <param name="macAddress">Target MAC address.</param>
    /// <param name="cfgAddress">The new IPv4 address to be configured.</param>
    /// <param name="cfgSubnetMask">The new IPv4 subnet mask to be configured.</param>
    /// <param name="cfgGateway">The new IPv4 default gateway address to be configured.</param>
    /// <param name="useDHCP">True to use DHCP the new configuration, false otherwise.</param>
    /// <returns>True if there is not problem in the communication.</returns>
    public bool ConfigureTarget(IPAddress address, byte[] macAddress, IPAddress cfgAddress, IPAddress cfgSubnetMask, IPAddress cfgGateway, bool useDHCP)
    {
      // Builds a 40-byte SetIp request: the 27-byte header, then the new address at 27, the mask
      // at 31, the gateway at 35 and the DHCP flag at 39. All three addresses must be IPv4 so that
      // each fills exactly four bytes.
      dataToSend[0] = 0;
      dataToSend[1] = 1;
      Buffer.BlockCopy(macAddress, 0, dataToSend, 2, 6);
      Buffer.BlockCopy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(UcpMethodSetIp)), 0, dataToSend, 25, 2);

      byte[] buff = new byte[40];
      Array.Copy(dataToSend, buff, 27);
      Buffer.BlockCopy(cfgAddress.GetAddressBytes(), 0, buff, 27, 4);
      Buffer.BlockCopy(cfgSubnetMask.GetAddressBytes(), 0, buff, 31, 4);
      Buffer.BlockCopy(cfgGateway.GetAddressBytes(), 0, buff, 35, 4);
      buff[39] = (byte)(useDHCP ? 1 : 0);

      var netEp = EndPointToReachTarget(address, UdapPort);

      socket.SendTo(buff, 0, 40, SocketFlags.None, netEp);

      // The timeout stays set on the socket after return, and each ReceiveFrom that hears nothing
      // for two seconds throws, which ends the wait with false.
      socket.ReceiveTimeout = 2000;

      byte[] rcvData = new byte[100];
      EndPoint rcvEp = new IPEndPoint(IPAddress.Any, UdapPort);

      Stopwatch chrono = Stopwatch.StartNew();

      // Datagrams that do not match are skipped until two seconds have passed; only a reply with
      // this client address, type, class and the SetIp method counts.
      while (chrono.Elapsed.TotalMilliseconds < 2000d)
      {
        try
        {
          socket.ReceiveFrom(rcvData, ref rcvEp);
        }
        catch
        {
          return false;
        }

        if ((rcvData[0] & 1) == 0 && Equals(clientAddress, rcvData, 8) && IPAddress.NetworkToHostOrder(BitConverter.ToInt16(rcvData, 18)) == UdapTypeUcp && IPAddress.NetworkToHostOrder(BitConverter.ToInt32(rcvData, 21)) == UapClassUcp && IPAddress.NetworkToHostOrder(BitConverter.ToInt16(rcvData, 25)) == UcpMethodSetIp)
        {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Asks the selected device to identify itself.
    /// </summary>
    /// <param name="target">The target to identify.</param>
    /// <returns>True if there is not problem in the communication.</returns>
    public bool IdentifyTarget(TargetDescriptor target)
    {
      // The target must come from a Discover reply, because its MacAddressRaw and AddressRaw are
      // used here.
      dataToSend[0] = 0;
      dataToSend[1] = 1;
      Buffer.BlockCopy(target.MacAddressRaw, 0, dataToSend, 2, 6);
      Buffer.BlockCopy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(UcpMethodIdentify)), 0, dataToSend, 25, 2);

      var netEp = EndPointToReachTarget(target.AddressRaw, UdapPort);

      socket.SendTo(dataToSend, 0, 27, SocketFlags.None, netEp);

      socket.ReceiveTimeout = 2000;

      byte[] rcvData = new byte[100];
      EndPoint rcvEp = new IPEndPoint(IPAddress.Any, UdapPort);

      Stopwatch chrono = Stopwatch.StartNew();

      // Uses the same two-second wait as ConfigureTarget, but accepts only a reply carrying the
      // Identify method.
      while (chrono.Elapsed.TotalMilliseconds < 2000d)
      {
        try
        {
          socket.ReceiveFrom(rcvData, ref rcvEp);
        }
        catch
        {
          return false;
        }

        if ((rcvData[0] & 1) == 0 && Equals(clientAddress, rcvData, 8) && IPAddress.NetworkToHostOrder(BitConverter.ToInt16(rcvData, 18)) == UdapTypeUcp && IPAddress.NetworkToHostOrder(BitConverter.ToInt32(rcvData, 21)) == UapClassUcp && IPAddress.NetworkToHostOrder(BitConverter.ToInt16(rcvData, 25)) == UcpMethodIdentify)
        {
          return true;
        }
      }

      return false;
    }

    #endregion Methods
  }
}
