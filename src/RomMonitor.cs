/*
 * Drives a target's ROM monitor over a caller-supplied TCP stream: ASCII commands go out through
 * Send, and replies are read byte by byte until the two-character prompt "M>" appears. DownloadFw
 * switches the monitor into a load mode and checks its version reply. It then writes the firmware
 * image under a temporary name as framed, checksummed and byte-escaped packets, each waiting for
 * an acknowledgement byte, and finally deletes the old file and renames the new one. Read paths
 * report failure on an exception or end of stream, and most failure exits call SetDefaultSetting
 * to restore paging and echo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Zalmerio.FctTool.Core
{
  /// <summary>
  /// Class with methods to interact with the ROM Monitor.
  /// </summary>
  internal class RomMonitor
  {
    #region Fields

    /// <summary>
    /// Receives progress from DownloadFw: Init with the total byte count, Change after each
    /// acknowledged packet and End on success.
    /// </summary>
    private INotifyStatusToClient clientNotifier;
    /// <summary>
    /// Owned by the caller; nothing in this class closes it, and every method reads and writes this
    /// one stream, so only one exchange may be in flight at a time.
    /// </summary>
    private NetworkStream channel;

    #endregion Fields

    #region Constructor

    /// <summary>
    /// Initializes a new instance of the <see cref="RomMonitor"/> class.
    /// </summary>
    /// <param name="stream">Stream connected to the target to communicate with the ROM monitor.</param>
    /// <param name="notifier">Object used to notify progress</param>
    internal RomMonitor(NetworkStream stream, INotifyStatusToClient notifier)
    {
      channel = stream;
      clientNotifier = notifier;
    }

    #endregion Constructor

    #region Methods

    /// <summary>
    /// Calculates the checksum of the TFTP message.
    /// </summary>
    /// <param name="buff">Buffer with the message at offset 1.</param>
    /// <param name="offset">Offset where the message starts in the buffer.</param>
    /// <param name="size">Number of bytes of the message.</param>
    /// <returns>The calculated and complemented checksum.</returns>
    internal byte CalculateChecksum(byte[] buff, int offset, int size)
    {
      // Adds size bytes from offset modulo 256 and returns the bitwise complement of the sum: for
      // 0x01 and 0x02 the sum is 0x03 and the result 0xFC, and a size of zero gives 0xFF.
      var pos = offset;
      byte chk = 0;

      for (int f = 0; f < size; ++f)
      {
        // The byte cast makes the sum wrap, e.g. 0xF0 + 0x20 gives 0x10.
        chk = (byte)(chk + buff[pos]);
        ++pos;
      }

      return (byte)~chk;
    }

    /// <summary>
    /// Sends binary data through the channel.
    /// </summary>
    /// <param name="data">Buffer with the binary data to send.</param>
    /// <param name="bytes">Number of bytes to send.</param>
    /// <returns><c>true</c> if data was sent, <c>false</c> otherwise.</returns>
    internal bool SendData(byte[] data, int bytes)
    {
      // Each of four byte values becomes 0x1B followed by a code byte from 0x1C to 0x1F, and every
      // other byte is copied unchanged, so 0x41 0x11 goes out as 0x41 0x1B 0x1E. Only the first
      // bytes entries of data are used.
      int pos = 0;
      // Each escaped byte takes two places, so the encoded length pos can reach twice bytes and
      // has to stay within these 1500 bytes.
      byte[] buf = new byte[1500];
      for (int source = 0; source < bytes; source++)
      {
        switch (data[source])
        {
          case 0x03:
            buf[pos++] = 0x1B;
            buf[pos++] = 0x1D;
            break;
          case 0x11:
            buf[pos++] = 0x1B;
            buf[pos++] = 0x1E;
            break;
          case 0x13:
            buf[pos++] = 0x1B;
            buf[pos++] = 0x1F;
            break;
          // The escape byte itself is escaped too, so a literal 0x1B never goes out alone.
          case 0x1B:
            buf[pos++] = 0x1B;
            buf[pos++] = 0x1C;
            break;
          default:
            buf[pos++] = data[source];
            break;
        }
      }

      // The whole escaped frame is written in one call, and any write exception becomes a false
      // result.
      try
      {
        channel.Write(buf, 0, pos);
      }
      catch (Exception)
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// Sends the specified text through the communications channel.
    /// </summary>
    /// <param name="text">The text to send.</param>
    /// <returns><c>true</c> if data was sent, <c>false</c> otherwise.</returns>
    internal bool Send(string text)
    {
      try
      {
        // Characters outside ASCII are sent as '?'.
        var buff = Encoding.ASCII.GetBytes(text);
        channel.Write(buff, 0, buff.Length);
      }
      catch (Exception)
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// Reads and ignores all data left in communications the channel.
    /// </summary>
    internal void EmptyChannel()
    {
      // Discards only bytes already buffered without waiting, so data still in transit when the
      // loop ends stays in the stream.
      while (channel.DataAvailable)
      {
        channel.ReadByte();
      }
    }

    /// <summary>
    /// Waits until the prompt "M>" is detected.
    /// </summary>
    /// <returns><c>true</c> if the command was executed successfully, <c>false</c> otherwise.</returns>
    internal bool WaitPrompt()
    {
      int byteRead;

      // State 0 is still looking for 'M'; state 1 means the previous byte was 'M'.
      var state = 0;

      for (;;)
      {
        try
        {
          // Blocks until a byte arrives; an exception such as a read timeout ends the wait with
          // false.
          byteRead = channel.ReadByte();
        }
        catch (Exception)
        {
          return false;
        }

        // ReadByte returns -1 once the connection has closed.
        if (byteRead < 0)
        {
          return false;
        }

        switch (state)
        {
          case 0:
            if (byteRead == 'M')    // M
            {
              ++state;
              continue;
            }

            break;
          case 1:
            if (byteRead == '>')    // >
            {
              return true;
            }

            // A second 'M' keeps the match open, so "MM>" is still found, while any other byte
            // restarts the search, so "MX>" does not match.
            state = byteRead == 'M' ? 1 : 0;
            break;
        }
      }
    }

    /// <summary>
    /// Waits for the ACK from the target.
    /// </summary>
    /// <param name="error">String where the error detected in the channel will be returned.</param>
    /// <returns><c>true</c> if the ACK was detected, <c>false</c> otherwise.</returns>
    internal bool WaitAck(out string error)
    {
      // Stays null on ACK, NAK, end of stream and read exceptions; it is set only when an
      // unexpected line arrives.
      error = null;
      int byteRead;

      // Skips line breaks left from earlier output before the answer byte.
      do
      {
        try
        {
          byteRead = channel.ReadByte();
        }
        catch (Exception)
        {
          return false;
        }
      }
      while (byteRead == '\r' || byteRead == '\n');

      if (byteRead < 0)
      {
        return false;
      }

      switch (byteRead)
      {
        case 6:     // ACK
          return true;

        case 21:    // NAK
          return false;

        // Any other byte starts a text line, which is gathered up to but not including the next
        // '\n' (a '\r' before it is kept) and returned as the error text.
        default:
          var buf = new List<byte>();

          while (byteRead >= 0 && byteRead != '\n')
          {
            buf.Add((byte)byteRead);

            try
            {
              byteRead = channel.ReadByte();
            }
            catch
            {
              // A read failure mid-line still returns the text gathered so far.
              break;
            }
          }

          error = Encoding.ASCII.GetString(buf.ToArray());
          return false;
      }
    }

    /// <summary>
    /// Reads incoming data on the channel until 'M>' is found except the last 2 bytes (\r\nM>).
    /// </summary>
    /// <param name="text">Data read from the channel.</param>
    /// <returns><c>true</c> if the operation finish successfully, <c>false</c> if it fails (socket error).</returns>
    internal bool ReadUntilPrompt(out string text)
    {
      // Skips leading CR and LF bytes, then keeps every byte until "M>" is seen. Only the two
      // prompt characters are removed and any line break before them stays, so "\r\n1.2.3\r\nM>"
      // yields "1.2.3\r\n".
      text = string.Empty;
      int byteRead;
      do
      {
        try
        {
          byteRead = channel.ReadByte();
        }
        catch (Exception)
        {
          return false;
        }
      }
      while (byteRead == '\r' || byteRead == '\n');

      if (byteRead < 0)
      {
        return false;
      }

      var buf = new List<byte>();
      var st = 0;
      while (byteRead >= 0)
      {
        buf.Add((byte)byteRead);

        switch (st)
        {
          case 0:
            if (byteRead == 'M')    // M
            {
              st++;
            }

            break;
          case 1:
            if (byteRead == '>')    // >
            {
              // Drops the 'M' and '>' just stored; setting byteRead to -1 before continue ends the
              // loop without another read.
              buf.RemoveRange(buf.Count - 2, 2);
              byteRead = -1;
              continue;
            }

            st = byteRead == 'M' ? 1 : 0;
            break;
        }

        try
        {
          byteRead = channel.ReadByte();
        }
        catch
        {
          // A read exception such as a timeout ends the text early, but the method still reports
          // success with what was read.
          break;
        }
      }

      text = Encoding.ASCII.GetString(buf.ToArray());
      return true;
    }

    /// <summary>
    /// Sends a command to the ROM Monitor
    /// </summary>
    /// <param name="cmd">String with the command text, including a "\r" in the end.</param>
    /// <param name="response">String where the response from the system will be returned</param>
    /// <returns><c>true</c> if the operation finish successfully, <c>false</c> if it fails (socket error).</returns>
    internal bool Command(string cmd, out string response)
    {
      // Clearing old bytes first keeps a stale prompt from ending ReadUntilPrompt before this
      // command's reply arrives.
      EmptyChannel();
      if (!Send(cmd))
      {
        response = string.Empty;
        return false;
      }

      return ReadUntilPrompt(out response);
    }

    /// <summary>
    /// Downloads a firmware file from the PC to the target.
    /// </summary>
    /// <param name="fileName">File with the firmware in the PC.</param>
    /// <param name="endFilename">File name in the target to store the downloaded firmware</param>
    /// <param name="datagramLength">The datagram length.</param>
    /// <param name="error">String where the error detected in the channel will be returned.</param>
    /// <returns>Error number, 0 no error</returns>
    internal int DownloadFw(string fileName, string endFilename, int datagramLength, out string error)
    {
      // Returns 0 on success and a distinct code for each failure point: 4 no prompt after setup,
      // 5 bad version reply, 6 stream creation, 7 first packet, 8 file read, 9 data packet, 10
      // close packet, 11 rename error and 12 no prompt after the upload.
      error = string.Empty;

      byte[] fwData = ZipDir.ReadAllBytes(fileName);

      MemoryStream firmData;

      try
      {
        firmData = new MemoryStream(fwData);
      }
      catch
      {
        error = "error opening file.";
        return 6;
      }

      clientNotifier.SetProgress(0, ProgressTriggerType.Init, fwData.Length);

      // Enters TFTP mode
      EmptyChannel();
      // WaitPrompt confirms that the monitor answered these settings before anything else is sent.
      Send("sc more off;sc mod on;sc loadack on;sc ttyecho off\r");
      if (!WaitPrompt())
      {
        error = "error writing communication parameters: system does not respond";
        firmData.Close();
        return 4;
      }

      // Checks the monitor version format
      string monitorVersion;
      Command("v\r", out monitorVersion);
      // The reply needs at least three dot-separated parts: "1.2.3" passes and "1.2" fails, and an
      // empty reply also fails here.
      if (monitorVersion.Split('.').Length < 3)
      {
        error = "wrong monitor version format: " + monitorVersion;
        firmData.Close();
        SetDefaultSetting();
        return 5;
      }

      // Generates temporary filename
      string tempFileName;
      // Replaces the extension with ".tmp": "fw.bin" becomes "fw.tmp", "fw" becomes "fw.tmp", and
      // ".bin", whose dot is at index 0, becomes ".bin.tmp".
      int extPos = endFilename.LastIndexOf('.');
      if (extPos > 0)
      {
        tempFileName = endFilename.Substring(0, extPos) + ".tmp";
      }
      else
      {
        tempFileName = endFilename + ".tmp";
      }

      // Sends TFTP first package
      EmptyChannel();
      Send("lf\r");

      var datagram = new byte[1500];
      var fileTemp = Encoding.ASCII.GetBytes(tempFileName);
      // Byte 0 holds pkLen, byte 1 0x82 and byte 2 pkLen - 2, followed by the name from byte 3, a
      // zero at pkLen and the checksum of bytes 1 to pkLen at pkLen + 1. For "fw.tmp" pkLen is 9
      // and 11 bytes are sent.
      int pkLen = 3 + fileTemp.Length;
      // pkLen is stored in one byte, so 3 plus the name length must stay below 256.
      datagram[0] = (byte)pkLen;
      datagram[1] = 0x82;
      datagram[2] = (byte)(pkLen - 2);
      Buffer.BlockCopy(fileTemp, 0, datagram, 3, fileTemp.Length);
      datagram[pkLen] = 0x00; // Options variable

      datagram[pkLen + 1] = CalculateChecksum(datagram, 1, pkLen);

      // WaitAck runs only if the write succeeded, and its error text, possibly null, is appended
      // to the message.
      if (!SendData(datagram, pkLen + 2) || !WaitAck(out error))
      {
        firmData.Close();
        error = "error sending TFTP first record " + error;
        SetDefaultSetting();
        return 7;
      }

      // Sends TFTP data packages
      datagram[0] = 0x01;
      datagram[3] = 0x03;
      int bytes = fwData.Length;
      while (bytes > 0)
      {
        int chunkLength;
        if (bytes > datagramLength)
        {
          chunkLength = datagramLength;
        }
        else
        {
          chunkLength = bytes;
        }

        try
        {
          chunkLength = firmData.Read(datagram, 6, chunkLength);
        }
        catch
        {
          chunkLength = 0;
        }

        if (chunkLength <= 0)
        {
          firmData.Close();
          error = "error reading file " + fileName;
          SetDefaultSetting();
          return 8;
        }

        // pkLen, which is the chunk length plus 3, goes big-endian into bytes 1–2 and the chunk
        // length into bytes 4–5, and the checksum of bytes 3 to pkLen + 2 goes at pkLen + 3. A
        // 512-byte chunk gives pkLen 515, bytes 0x02 0x03 and 0x02 0x00, the checksum at 518 and
        // 519 bytes sent, so datagramLength plus 7 must fit in 1500.
        pkLen = chunkLength + 3;
        datagram[1] = (byte)(pkLen >> 8);
        datagram[2] = (byte)(pkLen & 0xFF);
        datagram[4] = (byte)(chunkLength >> 8);
        datagram[5] = (byte)(chunkLength & 0xFF);
        datagram[pkLen + 3] = CalculateChecksum(datagram, 3, pkLen);

        if (!SendData(datagram, pkLen + 4) || !WaitAck(out error))
        {
          firmData.Close();
          error = "error sending TFTP record " + error;
          SetDefaultSetting();
          return 9;
        }

        // Reports the bytes acknowledged before this chunk, because bytes is reduced only
        // afterwards; the full total arrives with End.
        clientNotifier.SetProgress(0, ProgressTriggerType.Change, fwData.Length - bytes);

        bytes -= chunkLength;
      }

      firmData.Close();

      // Sends TFTP close package
      datagram[0] = 0x02;
      datagram[1] = 0x03;
      datagram[2] = 0x00;
      datagram[3] = (byte)~(datagram[1] + datagram[2]);

      if (!SendData(datagram, 4) || !WaitAck(out error))
      {
        error = "error sending TFTP last record " + error;
        SetDefaultSetting();
        return 10;
      }

      // No settings reset is sent on this failure path.
      if (!WaitPrompt())
      {
        error = "error exiting TFTP protocol: system does not respond";
        return 12;
      }

      // Deletes the existing file, then renames the temporary file to the final name
      Command(string.Format("dos del {0}\r", endFilename), out error);
      Command(string.Format("dos ren {0} {1}\r", tempFileName, endFilename), out error);
      // A reply with '!' at positions 0 and 4 is taken as a monitor error.
      if (error.Length > 4 && error[0] == '!' && error[4] == '!')
      {
        error = string.Format("Error renaming {0}: {1}", tempFileName, error);
        SetDefaultSetting();
        return 11;
      }

      SetDefaultSetting();
      clientNotifier.SetProgress(0, ProgressTriggerType.End, fwData.Length);
      return 0;
    }

    /// <summary>
    /// Configures the ROM monitor to default operation mode.
    /// </summary>
    internal void SetDefaultSetting()
    {
      // The send result is ignored, so this also runs when the link has already failed.
      Send("sc more on;sc ttyecho on\r");
      Thread.Sleep(10);
    }

    #endregion Methods
  }
}
