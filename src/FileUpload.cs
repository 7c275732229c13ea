/*
 * Uploads a file to a target over TCP. Open connects to the host and port taken from the address.
 * Upload passes the connection's stream to RomMonitor.DownloadFw along with the local and target
 * file names. Close releases the connection. The static Upload runs these three in that order on a
 * fresh instance, and the finalizer also calls Close.
 */
using System;
using System.Globalization;
using System.Net.Sockets;
using System.IO;

namespace Zalmerio.FctTool.Core
{
    internal class FileUpload
    {
        private INotifyStatusToClient clientNotifier;

        private string targetAddress;
        private TcpClient tcpClient;

        public FileUpload(INotifyStatusToClient notifier)
        {
            clientNotifier = notifier;
        }

        ~FileUpload()
        {
            Close();
        }

        /// <summary>
        /// If Upload throws, the opened socket is closed before the exception leaves.
        /// </summary>
        internal static void Upload(string fileName, string targetAddress, string targetFile, INotifyStatusToClient notifier)
        {
            FileUpload up = new FileUpload(notifier);

            up.Open(targetAddress);
            try
            {
                up.Upload(fileName, targetFile);
            }
            finally
            {
                up.Close();
            }
        }

        internal void Open(string address)
        {
            // The host part is stored in targetAddress, which Upload later shows in its status
            // message; TargetConstants.DebugPort is handed to SplitAddress along with the address.
            TcpUtils.SplitAddress(address, TargetConstants.DebugPort, out targetAddress, out int port);

            try
            {
                tcpClient = new TcpClient(targetAddress, port);
            }
            catch (ArgumentNullException)
            {
                clientNotifier.PrintError("Invalid address", "TARGET");
                // Argument errors from the TcpClient constructor are reported and turned into
                // FctToolException, while a SocketException is reported and rethrown unchanged.
                throw new FctToolException("Invalid address");
            }
            catch (ArgumentOutOfRangeException)
            {
                clientNotifier.PrintError("Invalid port", "TARGET");
                throw new FctToolException("Invalid port");
            }
            catch (SocketException ex)
            {
                clientNotifier.PrintError(ex.Message, null);
                throw;
            }
        }

        internal void Upload(string fileName, string targetFile)
        {
            if (clientNotifier != null)
                clientNotifier.PrintMessage(string.Format(CultureInfo.InvariantCulture,
                    "Upload file '{0}' to target '{1}'", Path.GetFileName(fileName), targetAddress), null);

            // Requires a successful Open; if Open failed or Close already ran, tcpClient is null
            // here.
            NetworkStream stream = tcpClient.GetStream();
            RomMonitor romMonitor = new RomMonitor(stream, clientNotifier);
            // Stream reads wait up to 2000 ms, and a separate 1000 ms value goes to DownloadFw;
            // any nonzero result from DownloadFw counts as failure, and its error text is reported
            // and thrown.
            stream.ReadTimeout = 2000;
            const int timeout = 1000;

            if (romMonitor.DownloadFw(fileName, targetFile, timeout, out string error) != 0)
            {
                clientNotifier.PrintError(error, null);
                throw new FctToolException(error);
            }
        }
        
        internal void Close()
        {
            // Clearing the field makes a second call do nothing, so the finalizer has no effect
            // after an explicit Close.
            if (tcpClient != null)
            {
                tcpClient.Close();
                tcpClient = null;
            }
        }
    }
}
