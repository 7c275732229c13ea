/*
 * Probes or switches a target's operating mode over TCP: reaching the application port counts as
 * RUN, and reaching only the debug port counts as BOOT. To stop a running system it sends a short
 * key sequence on the application port, and to start one it sends "init -c" to the ROM monitor on
 * the debug port. The value returned is always the mode found before any change, and every
 * connection opened here is closed before returning.
 */
using System;
using System.Globalization;
using System.Net.Sockets;
using System.Threading;

namespace Zalmerio.FctTool.Core
{
  /// <summary>
  /// Set of methods to change the operation mode of a target.
  /// </summary>
  internal class SysMode
  {
    #region Methods

    /// <summary>
    /// Sets the operation mode of the target.
    /// </summary>
    /// <param name="targetAddress">The target address or the name 'host[:port]'.</param>
    /// <param name="requestedMode">Mode to set: "RUN", "BOOT" or empty to only query the mode.</param>
    /// <param name="notifier">Object used to notify progress</param>
    /// <returns>The mode found in the target before any change (RUN, BOOT or unknown).</returns>
    internal static string ChangeMode(string targetAddress, string requestedMode, INotifyStatusToClient notifier)
    {
      int port;
      string host;
      // Stays unknown when a query finds neither port open.
      string mode = TargetConstants.TargetModeUnknown;

      TcpUtils.SplitAddress(targetAddress, TargetConstants.DebugPort, out host, out port);

      TcpClient client = null;
      // requestedMode must not be null, and matching ignores case, so "boot" selects the BOOT
      // branch.
      switch (requestedMode.ToUpperInvariant())
      {
        case "":
          // The application port is tried first, so a target answering on both ports counts as
          // RUN.
          try
          {
            client = new TcpClient(host, TargetConstants.ApplicationPort);
          }
          catch
          {
            client = null;
          }

          if (client == null)
          {
            try
            {
              client = new TcpClient(host, TargetConstants.DebugPort);
            }
            catch
            {
              client = null;
            }

            if (client != null)
            {
              mode = TargetConstants.TargetModeBoot;
            }
          }
          else
          {
            mode = TargetConstants.TargetModeRun;
          }

          break;

        case TargetConstants.TargetModeBoot:
          try
          {
            client = new TcpClient(host, TargetConstants.DebugPort);
          }
          catch
          {
            client = null;
          }

          if (client == null)
          {
            // Connection failures on this path are reported and rethrown, and the
            // ArgumentNullException that TcpClient raises for a null host becomes an
            // FctToolException.
            notifier.PrintMessage(string.Format("system '{0}' stopping...", host), null);
            try
            {
              client = new TcpClient(host, TargetConstants.ApplicationPort);
            }
            catch (ArgumentNullException)
            {
              notifier.PrintError("Invalid address", "TARGET");
              throw new FctToolException("Invalid address");
            }
            catch (SocketException ex)
            {
              notifier.PrintError(ex.Message, null);
              throw;
            }

            mode = TargetConstants.TargetModeRun;
            try
            {
              NetworkStream stream = client.GetStream();
              var monitor = new RomMonitor(stream, notifier);
              stream.ReadTimeout = 2000;
              // The sleeps pace "sysinfo\r", the raw byte 0x82 and "y"; no reply is read, so the
              // stop is not confirmed here.
              Thread.Sleep(50);
              monitor.Send("sysinfo\r");
              Thread.Sleep(500);
              stream.WriteByte(0x82);
              Thread.Sleep(100);
              monitor.Send("y");
              Thread.Sleep(100);
            }
            finally
            {
              client.Close();
            }

            // Clearing the closed client skips the final close, and the pause gives the target
            // time before the method returns.
            client = null;
            Thread.Sleep(500);
          }
          else
          {
            mode = TargetConstants.TargetModeBoot;
          }

          break;

        case TargetConstants.TargetModeRun:
          try
          {
            client = new TcpClient(host, TargetConstants.ApplicationPort);
          }
          catch
          {
            client = null;
          }

          if (client == null)
          {
            notifier.PrintMessage(string.Format("system '{0}' starting...", host), null);
            try
            {
              client = new TcpClient(host, TargetConstants.DebugPort);
            }
            catch (ArgumentNullException)
            {
              notifier.PrintError("Invalid address", "TARGET");
              throw new FctToolException("Invalid address");
            }
            catch (SocketException ex)
            {
              notifier.PrintError(ex.Message, null);
              throw;
            }

            mode = TargetConstants.TargetModeBoot;
            NetworkStream stream = client.GetStream();
            var monitor = new RomMonitor(stream, notifier);
            // The two-second read timeout bounds how long Command waits for the prompt.
            stream.ReadTimeout = 2000;
            string response;
            // If the command or its read fails, the debug connection stays open until the final
            // close.
            if (monitor.Command("init -c\r", out response))
            {
              Thread.Sleep(300);
              client.Close();
              try
              {
                // Reconnecting is tried once and a failure is ignored; a successful connection is
                // closed at the end.
                client = new TcpClient(host, TargetConstants.ApplicationPort);
              }
              catch
              {
              }
            }
          }
          else
          {
            mode = TargetConstants.TargetModeRun;
          }

          break;

        default:
          // Anything other than empty, RUN or BOOT is rejected.
          throw new FctToolException(string.Format(CultureInfo.InvariantCulture, "Unknown mode '{0}'", requestedMode));
      }

      if (client != null)
      {
        client.Close();
        client = null;
      }

      return mode;
    }

    #endregion Methods
  }
}
