using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Tests
{
	public class TftpServerTests
	{
		[Fact]
		public void AWriteRequestIsRefusedWithAnErrorAndReported()
		{
			List<string> messages = new List<string>();
			TFTP.Server server = Lab.StartTftp();
			server.MessageHandler = message => { lock (messages) messages.Add(message); };
			try
			{
				using (UdpClient client = new UdpClient(new IPEndPoint(Lab.Server.Address, 0)))
				{
					client.Client.ReceiveTimeout = 5000;
					byte[] request = Encoding.ASCII.GetBytes("\0\u0002upload.bin\0octet\0");
					client.Send(request, request.Length, new IPEndPoint(IPAddress.Parse("192.168.50.1"), 69));
					IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
					byte[] reply = client.Receive(ref from);

					Assert.Equal(new byte[] { 0, 5, 0, 4 }, new ArraySegment<byte>(reply, 0, 4));
				}
			}
			finally
			{
				server.Stop();
			}
			// The server reports the refusal after it has sent the ERROR packet, on its own thread.
			Assert.True(SpinWait.SpinUntil(() => { lock (messages) { return messages.Exists(message => message.StartsWith("TFTP: refused")); } }, 5000));
		}
	}
}
