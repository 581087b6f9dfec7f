/*
 * Answers TFTP read requests on UDP port 69 with streams supplied by GetFileHandler, and refuses
 * any other request with a TFTP error packet. Start binds the port and runs Listen on a background
 * thread. Each datagram Listen receives gets its own thread, which runs Serve from a fresh socket,
 * so several transfers can run side by side. Serve parses the file name and mode and opens the
 * stream. SendFile cuts the stream into 512-byte DATA blocks, and SendBlock resends each one until
 * its ACK arrives. Outcomes go to MessageHandler through Report, on the transfer's thread, and
 * Stop closes only the listening socket.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TFTP
{
	/// <summary>
	/// Serves read requests (RFC 1350) on UDP port 69, so that a device sent a TFTP_GET command can
	/// fetch the file from this PC. Write requests are refused.
	/// </summary>
	public class Server
	{
		public delegate Stream GetFileDelegate(string filename, string mode);
		public delegate void MessageDelegate(string message);

		private const int TFTP_PORT = 69;
		private const int BLOCK_SIZE = 512;
		private const int ACK_TIMEOUT_MS = 2000;
		private const int MAX_TRIES = 5;

		private const byte OPCODE_RRQ = 1;
		private const byte OPCODE_DATA = 3;
		private const byte OPCODE_ACK = 4;
		private const byte OPCODE_ERROR = 5;

		private const byte ERROR_FILE_NOT_FOUND = 1;
		private const byte ERROR_ILLEGAL_OPERATION = 4;

		public GetFileDelegate GetFileHandler;
		public MessageDelegate MessageHandler;

		/// <summary>
		/// Null before Start and after Stop; Listen works on the reference passed to it as thread
		/// state.
		/// </summary>
		private UdpClient listener_;

		public void Start()
		{
			listener_ = new UdpClient(new IPEndPoint(IPAddress.Any, TFTP_PORT));
			Thread thread = new Thread(Listen);
			thread.IsBackground = true;
			thread.Start(listener_);
		}

		public void Stop()
		{
			if (listener_ != null)
			{
				listener_.Close();
				listener_ = null;
			}
		}

		private void Listen(object state)
		{
			UdpClient listener = (UdpClient)state;
			try
			{
				while (true)
				{
					IPEndPoint client = new IPEndPoint(IPAddress.Any, 0);
					// request and client are declared inside the loop, so each transfer thread's
					// lambda captures its own pair.
					byte[] request = listener.Receive(ref client);
					Thread transfer = new Thread(() => Serve(request, client));
					transfer.IsBackground = true;
					transfer.Start();
				}
			}
			catch (Exception)
			{
				// Stop closed the socket.
			}
		}

		private void Serve(byte[] request, IPEndPoint client)
		{
			// Each transfer runs from a new port, as RFC 1350 asks.
			using (UdpClient transfer = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
			{
				// Math.Max keeps the count from going negative on datagrams shorter than two
				// bytes; "\0\x01boot.bin\0octet\0" gives the fields boot.bin, octet and a trailing
				// empty string.
				string[] fields = Encoding.ASCII.GetString(request, 2, Math.Max(request.Length - 2, 0)).Split('\0');
				// The opcode is read big-endian from the first two bytes.
				if (request.Length < 4 || ((request[0] << 8) | request[1]) != OPCODE_RRQ || fields.Length < 2)
				{
					SendError(transfer, client, ERROR_ILLEGAL_OPERATION, "Only read requests are served");
					Report("TFTP: refused a request from " + client);
					return;
				}
				string filename = fields[0];
				Stream stream;
				try
				{
					// The handler gets the mode in lower case; a null handler, a null stream or an
					// exception all end in File not found.
					stream = GetFileHandler == null ? null : GetFileHandler(filename, fields[1].ToLowerInvariant());
				}
				catch (Exception e)
				{
					Report("TFTP: cannot open " + filename + ": " + e.Message);
					stream = null;
				}
				if (stream == null)
				{
					SendError(transfer, client, ERROR_FILE_NOT_FOUND, "File not found");
					Report("TFTP: " + filename + " not found for " + client.Address);
					return;
				}
				using (stream)
				{
					SendFile(transfer, client, filename, stream);
				}
			}
		}

		private void SendFile(UdpClient transfer, IPEndPoint client, string filename, Stream stream)
		{
			// Bytes 0 to 3 hold the DATA header and bytes 4 to 515 hold the payload.
			byte[] block = new byte[4 + BLOCK_SIZE];
			ushort blockNumber = 0;
			long total = 0;
			int length;

			// Makes each Receive in SendBlock throw SocketException after 2 seconds without a
			// datagram.
			transfer.Client.ReceiveTimeout = ACK_TIMEOUT_MS;
			do
			{
				blockNumber++;
				length = 0;
				int read;
				// Read may return fewer bytes than asked for, so it is called until the block is
				// full or the stream ends.
				while (length < BLOCK_SIZE && (read = stream.Read(block, 4 + length, BLOCK_SIZE - length)) > 0)
				{
					length += read;
				}
				block[0] = 0;
				block[1] = OPCODE_DATA;
				block[2] = (byte)(blockNumber >> 8);
				block[3] = (byte)blockNumber;
				if (!SendBlock(transfer, client, block, 4 + length, blockNumber))
				{
					Report("TFTP: transfer of " + filename + " to " + client.Address + " failed at block " + blockNumber);
					return;
				}
				total += length;
			} while (length == BLOCK_SIZE);
			Report("TFTP: sent " + filename + " (" + total + " bytes) to " + client.Address);
		}

		/// <summary>
		/// Sends one DATA block until its ACK comes, a few tries at most.
		/// </summary>
		private static bool SendBlock(UdpClient transfer, IPEndPoint client, byte[] block, int length, ushort blockNumber)
		{
			// A client that stays silent is given up on after five 2-second timeouts.
			for (int tries = 0; tries < MAX_TRIES; tries++)
			{
				transfer.Send(block, length, client);
				try
				{
					while (true)
					{
						IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
						byte[] reply = transfer.Receive(ref from);
						// Datagrams from another port, and ACKs for other blocks, restart the wait
						// without resending.
						if (from.Port != client.Port || reply.Length < 4)
						{
							continue;
						}
						ushort opcode = (ushort)((reply[0] << 8) | reply[1]);
						if (opcode == OPCODE_ERROR)
						{
							return false;
						}
						if (opcode == OPCODE_ACK && ((reply[2] << 8) | reply[3]) == blockNumber)
						{
							return true;
						}
					}
				}
				catch (SocketException)
				{
					// No ACK in time: send the block again.
				}
			}
			return false;
		}

		private static void SendError(UdpClient transfer, IPEndPoint client, byte code, string message)
		{
			byte[] text = Encoding.ASCII.GetBytes(message);
			// A 4-byte header, the text and a final zero byte, all left zero by the new array
			// apart from the code bytes; "File not found" gives 19 bytes.
			byte[] packet = new byte[5 + text.Length];
			packet[1] = OPCODE_ERROR;
			packet[3] = (byte)code;
			Array.Copy(text, 0, packet, 4, text.Length);
			transfer.Send(packet, packet.Length, client);
		}

		/// <summary>
		/// Runs on the caller's thread, often a transfer thread; with no handler set, the message
		/// is dropped.
		/// </summary>
		private void Report(string message)
		{
			if (MessageHandler != null)
			{
				MessageHandler(message);
			}
		}
	}
}
