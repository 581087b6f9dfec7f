// Stand-in for the networked devices that DorteTia and SetIPTool talk to: servers such as NS03
// and NSHDX, touch screens such as TSNS03 and TSNSHDX. It answers discovery on UDP port 15000,
// commands on TCP port 15000, its config over HTTP on port 80 and, for servers, network settings
// on TCP port 2921, doing the work that each request asks for. Run it in the lab (stubs/lab.sh):
//   Device.exe ADDRESS TYPE SERIAL MAC [ADDRESS TYPE SERIAL MAC ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace DeviceStandIn
{
	public class Device
	{
		public const int COMMAND_PORT = 15000;
		public const int SETTINGS_PORT = 2921;
		public const string ADAPTER = "eth0";
		public const string CONFIG_FILE_NAME = "config_current.xml";

		public readonly IPAddress Address;
		public readonly string Type;
		public string Serial;
		public string Mac;
		public bool FactoryTest = true;
		public int Restarts;
		public byte[] Firmware;
		public byte[] OemImage;
		public readonly List<string> Running = new List<string>();
		public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
		/// <summary>Every file fetched over TFTP, by its name on the device, in order of arrival.</summary>
		public readonly List<string> Received = new List<string>();
		public bool Dhcp;
		/// <summary>Address, mask, gateway and DNS, as the last ChangeNetworkStatic gave them.</summary>
		public string[] StaticSettings;

		private HttpListener http_;

		public Device(IPAddress address, string type, string serial, string mac)
		{
			Address = address;
			Type = type;
			Serial = serial;
			Mac = mac;
		}

		public string Name
		{
			get
			{
				string hex = Mac.Replace(":", "");
				return Type + (hex.Length >= 4 ? hex.Substring(hex.Length - 4).ToUpperInvariant() : "");
			}
		}

		public bool IsServer
		{
			get { return Type.StartsWith("NS"); }
		}

		public void Start()
		{
			TcpListener commands = new TcpListener(Address, COMMAND_PORT);
			commands.Start();
			Accept(commands, ServeCommands);
			if (IsServer)
			{
				TcpListener settings = new TcpListener(Address, SETTINGS_PORT);
				settings.Start();
				Accept(settings, ServeSettings);
			}
			http_ = new HttpListener();
			http_.Prefixes.Add("http://" + Address + ":80/");
			http_.Start();
			http_.BeginGetContext(ServeHttp, http_);
		}

		private void Log(string message)
		{
			Console.WriteLine(Name + " (" + Address + "): " + message);
		}

		private void Accept(TcpListener listener, Action<TcpClient> serve)
		{
			Thread thread = new Thread(() =>
			{
				try
				{
					while (true)
					{
						TcpClient client = listener.AcceptTcpClient();
						Thread connection = new Thread(() =>
						{
							try
							{
								using (client)
								{
									serve(client);
								}
							}
							catch (Exception e)
							{
								Log("connection ended: " + e.Message);
							}
						});
						connection.IsBackground = true;
						connection.Start();
					}
				}
				catch (Exception)
				{
					// The listener failed; the device stops answering on it.
				}
			});
			thread.IsBackground = true;
			thread.Start();
		}

		private static string Report(string name, string pairs)
		{
			return "#@" + name + ":AFRIEND#REPORT {{<report type=\"state\" " + pairs + "/>}}";
		}

		private static string Pair(string key, string value)
		{
			return key + "=\"" + value + "\" ";
		}

		public string DiscoveryReply()
		{
			return Report(Name, Pair("deviceType", Type) + Pair("deviceName", Name));
		}

		private void ServeCommands(TcpClient client)
		{
			NetworkStream stream = client.GetStream();
			byte[] buffer = new byte[4096];
			StringBuilder pending = new StringBuilder();
			int received;
			while ((received = stream.Read(buffer, 0, buffer.Length)) > 0)
			{
				pending.Append(Encoding.ASCII.GetString(buffer, 0, received));
				string text = pending.ToString();
				int end;
				while ((end = text.IndexOf('\0')) >= 0)
				{
					string request = text.Substring(0, end);
					text = text.Substring(end + 1);
					Log("request " + request);
					foreach (string reply in Execute(request))
					{
						Log("reply " + reply);
						byte[] bytes = Encoding.ASCII.GetBytes(reply + "\0");
						stream.Write(bytes, 0, bytes.Length);
					}
				}
				pending.Clear().Append(text);
			}
		}

		/// <summary>
		/// Does what one command asks and returns the replies it sends, none for a command with no
		/// reply.
		/// </summary>
		public IEnumerable<string> Execute(string request)
		{
			string command = request.Trim();
			string[] words = command.Split(new[] { ' ' }, 3);
			string verb = words.Length > 1 ? words[0] + " " + words[1] : words[0];
			string argument = words.Length > 2 ? words[2] : "";

			lock (this)
			{
				switch (verb)
				{
					case "#QUERY FACTORY_SETTINGS":
						return new[] { Report(Name, Pair("deviceType", Type) + Pair("deviceName", Name) + Pair("serialNum", Serial) +
						                            Pair("macAddr", Mac) + Pair("factoryTest", FactoryTest ? "ON" : "OFF")) };
					case "#SET SERIAL_NUM":
						if (argument.Length == 0)
						{
							return new[] { Result("factoryTestCode", "1", "factoryTestReason", "No serial number given") };
						}
						Serial = argument;
						return new[] { Result("factoryTestCode", "0", null, null) };
					case "#SET FACTORY_TEST":
						FactoryTest = argument != "OFF";
						return new[] { Result("factoryTestCode", "0", null, null) };
					case "#DEBUG CLEARMACSERIAL":
						Serial = "";
						Mac = "";
						return new[] { Result("factoryTestCode", "0", null, null) };
					case "#SET MAC_ADDR":
						if (!Regex.IsMatch(argument, "^[0-9a-fA-F]{12}$"))
						{
							return new[] { Result("factoryTestCode", "1", "factoryTestReason", "MAC address must be twelve hex digits: " + argument) };
						}
						Mac = Regex.Replace(argument.ToLowerInvariant(), "(..)(?!$)", "$1:");
						return new[] { Result("factoryTestCode", "0", null, null) };
					case "#DEBUG LAUNCH":
						Running.Add(argument);
						if (argument == "\\Flashdisk\\FILEROOT\\TSReset.exe" && Files.ContainsKey("TSReset.exe"))
						{
							Serial = "";
						}
						return new string[0];
					case "#DEBUG KILL":
						Running.Remove(argument);
						return new string[0];
					case "#RESTART":
						Restarts++;
						return new string[0];
				}
			}
			if (command.StartsWith("#TFTP_GET "))
			{
				return TftpGet(command.Substring("#TFTP_GET ".Length));
			}
			return new string[0];
		}

		private string Result(string key, string value, string messageKey, string message)
		{
			return Report(Name, Pair(key, value) + (messageKey == null ? "" : Pair(messageKey, message)));
		}

		/// <summary>
		/// HOST,{{PATH}},LENGTH,UPDATE | UPDATE_OEM | ,{{NAME}}: fetches PATH from HOST over TFTP and
		/// keeps it as the firmware, the OEM image or the file NAME.
		/// </summary>
		private IEnumerable<string> TftpGet(string arguments)
		{
			Match match = Regex.Match(arguments, "^([^,]*),\\{\\{(.*)\\}\\},([0-9]+),(UPDATE|UPDATE_OEM|,\\{\\{(.*)\\}\\})$");
			if (!match.Success)
			{
				return new[] { Result("TFTPResult", "1", "TFTPInfo", "TFTP_GET failed: cannot read " + arguments) };
			}
			string path = match.Groups[2].Value;
			string target = match.Groups[4].Value == "UPDATE" ? "firmware" : match.Groups[4].Value == "UPDATE_OEM" ? "OEM image" : match.Groups[5].Value;
			List<string> replies = new List<string>();
			replies.Add(Result("TFTPInfo", "Downloading " + target, null, null));
			byte[] data;
			try
			{
				data = TftpClient.Read(Address, IPAddress.Parse(match.Groups[1].Value), path);
			}
			catch (Exception e)
			{
				replies.Add(Result("TFTPResult", "1", "TFTPInfo", "Download of " + target + " failed: " + e.Message));
				return replies;
			}
			if (data.Length != long.Parse(match.Groups[3].Value))
			{
				replies.Add(Result("TFTPResult", "1", "TFTPInfo", "Download of " + target + " failed: " + data.Length + " bytes, " + match.Groups[3].Value + " expected"));
				return replies;
			}
			lock (this)
			{
				if (match.Groups[4].Value == "UPDATE")
				{
					Firmware = data;
				}
				else if (match.Groups[4].Value == "UPDATE_OEM")
				{
					OemImage = data;
				}
				else
				{
					Files[target] = data;
				}
				Received.Add(target);
			}
			replies.Add(Result("TFTPResult", "0", "TFTPInfo", "Downloaded " + target + ", " + data.Length + " bytes"));
			return replies;
		}

		private void ServeHttp(IAsyncResult result)
		{
			HttpListenerContext context;
			try
			{
				context = http_.EndGetContext(result);
				http_.BeginGetContext(ServeHttp, http_);
			}
			catch (Exception)
			{
				return;
			}
			byte[] body = null;
			lock (this)
			{
				if (context.Request.HttpMethod == "GET" && context.Request.Url.AbsolutePath == "/" + CONFIG_FILE_NAME)
				{
					Files.TryGetValue(CONFIG_FILE_NAME, out body);
				}
			}
			Log("HTTP " + context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " -> " + (body == null ? "404" : "200"));
			context.Response.StatusCode = body == null ? 404 : 200;
			if (body != null)
			{
				context.Response.ContentType = "text/xml";
				context.Response.OutputStream.Write(body, 0, body.Length);
			}
			context.Response.Close();
		}

		/// <summary>
		/// The network settings service: a greeting, then one reply to each bracketed request line.
		/// </summary>
		private void ServeSettings(TcpClient client)
		{
			NetworkStream stream = client.GetStream();
			StreamReader reader = new StreamReader(stream, Encoding.ASCII);
			Send(stream, "[Welcome " + Name + "]\r\n");
			string line;
			while ((line = reader.ReadLine()) != null)
			{
				Log("settings request " + line);
				string[] words = Regex.Matches(line.Trim('[', ']'), "\"[^\"]*\"|[^ ]+").Cast<Match>().Select(m => m.Value.Trim('"')).ToArray();
				if (words.Length == 0)
				{
					continue;
				}
				switch (words[0])
				{
					case "GetNetworkActiveAdapters":
						Send(stream, "[ACK GetNetworkActiveAdapters 1 \"1\"]\r\n");
						break;
					case "GetRows":
						Send(stream, "[ACK GetRows 1 \"1\"]\r\n");
						Send(stream, "[Record 1 1 \"" + ADAPTER + "\" \"" + Address + "\"]\r\n");
						break;
					case "ChangeNetworkDhcp":
						lock (this)
						{
							if (words[1] == ADAPTER)
							{
								Dhcp = true;
							}
						}
						Send(stream, "[ACK ChangeNetworkDhcp " + words[1] + " \"" + (words[1] == ADAPTER ? "0" : "1") + "\"]\r\n");
						break;
					case "ChangeNetworkStatic":
						lock (this)
						{
							if (words[1] == ADAPTER && words.Length >= 6)
							{
								Dhcp = false;
								StaticSettings = words.Skip(2).Take(4).ToArray();
							}
						}
						Send(stream, "[ACK ChangeNetworkStatic " + words[1] + " \"" + (words[1] == ADAPTER ? "0" : "1") + "\"]\r\n");
						break;
					default:
						Send(stream, "[ERR " + words[0] + "]\r\n");
						break;
				}
			}
		}

		private void Send(NetworkStream stream, string text)
		{
			Log("settings reply " + text.Trim());
			byte[] bytes = Encoding.ASCII.GetBytes(text);
			stream.Write(bytes, 0, bytes.Length);
		}
	}

	/// <summary>
	/// Discovery for all hosted devices: one UDP socket on port 15000, a member of 239.255.16.90.
	/// Each device answers a solicit from its own address, at the port the solicit names.
	/// </summary>
	public class Devices
	{
		public const int DISCOVERY_PORT = 15000;
		private const string SOLICIT = "#@ALL:AFRIEND#SOLICIT";

		public readonly List<Device> All;
		public Devices(params Device[] devices)
		{
			All = devices.ToList();
		}

		public void Start()
		{
			foreach (Device device in All)
			{
				device.Start();
			}
			UdpClient discovery = new UdpClient();
			discovery.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			discovery.Client.Bind(new IPEndPoint(IPAddress.Any, DISCOVERY_PORT));
			discovery.JoinMulticastGroup(IPAddress.Parse("239.255.16.90"));
			Thread thread = new Thread(Listen);
			thread.IsBackground = true;
			thread.Start(discovery);
		}

		private void Listen(object state)
		{
			UdpClient socket = (UdpClient)state;
			try
			{
				while (true)
				{
					IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
					string text = Encoding.ASCII.GetString(socket.Receive(ref from)).TrimEnd('\0');
					if (!text.StartsWith(SOLICIT))
					{
						continue;
					}
					// "#@ALL:AFRIEND#SOLICIT 239.255.16.90,8000,ALL": the second field is the port.
					string[] fields = text.Substring(SOLICIT.Length).Trim().Split(',');
					int port;
					if (fields.Length < 2 || !int.TryParse(fields[1], out port))
					{
						continue;
					}
					foreach (Device device in All)
					{
						using (UdpClient reply = new UdpClient(new IPEndPoint(device.Address, 0)))
						{
							byte[] bytes = Encoding.ASCII.GetBytes(device.DiscoveryReply() + "\0");
							reply.Send(bytes, bytes.Length, new IPEndPoint(from.Address, port));
						}
						Console.WriteLine(device.Name + " (" + device.Address + "): answered a solicit from " + from.Address + ":" + port);
					}
				}
			}
			catch (Exception)
			{
				// The socket failed; discovery stops.
			}
		}

		public static void Main(string[] args)
		{
			if (args.Length == 0 || args.Length % 4 != 0)
			{
				Console.Error.WriteLine("usage: Device.exe ADDRESS TYPE SERIAL MAC [ADDRESS TYPE SERIAL MAC ...]");
				Environment.Exit(2);
			}
			List<Device> devices = new List<Device>();
			for (int i = 0; i < args.Length; i += 4)
			{
				devices.Add(new Device(IPAddress.Parse(args[i]), args[i + 1], args[i + 2], args[i + 3]));
			}
			new Devices(devices.ToArray()).Start();
			foreach (Device device in devices)
			{
				Console.WriteLine(device.Name + " (" + device.Address + "): ready");
			}
			Thread.Sleep(Timeout.Infinite);
		}
	}

	/// <summary>
	/// A TFTP read (RFC 1350, octet mode) from HOST's port 69, as a device makes it.
	/// </summary>
	public static class TftpClient
	{
		public static byte[] Read(IPAddress local, IPAddress host, string path)
		{
			using (UdpClient socket = new UdpClient(new IPEndPoint(local, 0)))
			{
				socket.Client.ReceiveTimeout = 5000;
				byte[] request = Encoding.ASCII.GetBytes("\0\u0001" + path + "\0octet\0");
				socket.Send(request, request.Length, new IPEndPoint(host, 69));
				MemoryStream data = new MemoryStream();
				ushort expected = 1;
				while (true)
				{
					IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
					byte[] packet = socket.Receive(ref from);
					if (packet.Length >= 4 && packet[1] == 5)
					{
						throw new IOException("TFTP error " + packet[3] + ": " + Encoding.ASCII.GetString(packet, 4, packet.Length - 4).TrimEnd('\0'));
					}
					if (packet.Length < 4 || packet[1] != 3)
					{
						continue;
					}
					ushort block = (ushort)((packet[2] << 8) | packet[3]);
					socket.Send(new byte[] { 0, 4, packet[2], packet[3] }, 4, from);
					if (block != expected)
					{
						continue;
					}
					data.Write(packet, 4, packet.Length - 4);
					expected++;
					if (packet.Length < 4 + 512)
					{
						return data.ToArray();
					}
				}
			}
		}
	}
}
