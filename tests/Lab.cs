using System.IO;
using System.Net;
using DeviceStandIn;
using Xunit;

// Discovery shares port 8000 and the TFTP server port 69, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// The device stand-ins of the lab, hosted in the test process: a server and its front panel
	/// with the same serial number.
	/// </summary>
	public static class Lab
	{
		public static readonly Device Server = new Device(IPAddress.Parse("192.168.50.2"), "NS03", "S1234", "00:50:c2:00:01:1e");
		public static readonly Device Panel = new Device(IPAddress.Parse("192.168.50.3"), "TSNS03", "S1234", "00:50:c2:00:01:1f");
		public static readonly IPAddress Nobody = IPAddress.Parse("192.168.50.1");

		static Lab()
		{
			new Devices(Server, Panel).Start();
		}

		public static void Start()
		{
		}

		/// <summary>A TFTP server that opens the path asked for.</summary>
		public static TFTP.Server StartTftp()
		{
			TFTP.Server server = new TFTP.Server();
			server.GetFileHandler = (filename, mode) => File.OpenRead(filename);
			server.Start();
			return server;
		}

		public static FileInfo TempFile(string name, int length)
		{
			string folder = Path.Combine(Path.GetTempPath(), "dortetia-tests");
			Directory.CreateDirectory(folder);
			byte[] data = new byte[length];
			for (int i = 0; i < length; i++)
			{
				data[i] = (byte)(i * 7 + name.Length);
			}
			string path = Path.Combine(folder, name);
			File.WriteAllBytes(path, data);
			return new FileInfo(path);
		}
	}
}
