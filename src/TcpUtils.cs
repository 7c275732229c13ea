using System;
using System.Globalization;

namespace Zalmerio.FctTool.Core
{
    /// <summary>
    /// Helper methods for TCP/IP communications
    /// </summary>
    internal static class TcpUtils
    {
        /// <summary>
        /// Split an IP address and an IP port from a single string
        /// </summary>
        /// <param name="addressWithPort">IP Address with IP port</param>
        /// <param name="defaultPort">Default TCP port, if not found in addressWithPort</param>
        /// <param name="address">IP Address without IP port</param>
        /// <param name="port">TCP/ICP port</param>
        internal static void SplitAddress(string addressWithPort, int defaultPort, out string address, out int port)
        {
            // Empty input is rejected with NullReferenceException, not ArgumentException; callers
            // catching by type must allow for that.
            if (string.IsNullOrWhiteSpace(addressWithPort))
            {
                throw new NullReferenceException("Parameter 'addressWithPort' of TcpUtils.SplitAddress is null or empty");
            }

            int portIdx = addressWithPort.LastIndexOf(':');
            if (0 == portIdx)
            {
                throw new FctToolException(string.Format(CultureInfo.InvariantCulture, "Missing address component in '{0}'", addressWithPort));
            }
            else if (portIdx == addressWithPort.Length - 1)
            {
                throw new FctToolException(string.Format(CultureInfo.InvariantCulture, "Missing port component in '{0}'", addressWithPort));
            }
            else if (portIdx < 0)
            {
                address = addressWithPort;
                port = defaultPort;
                return;
            }

            address = addressWithPort.Substring(0, portIdx);
            // int.Parse throws FormatException on a non-numeric port such as "host:abc".
            port = int.Parse(addressWithPort.Substring(portIdx + 1));
        }
    }
}
