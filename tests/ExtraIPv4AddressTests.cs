using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using DorteTia;
using Xunit;

namespace Tests
{
	// Runs inside the lab (stubs/lab.sh): this PC is 192.168.50.1/24 there.
	public class ExtraIPv4AddressTests
	{
		static bool OnThisMachine(IPAddress address)
		{
			return NetworkInterface.GetAllNetworkInterfaces()
				.SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
				.Any(unicast => unicast.Address.Equals(address));
		}

		[Fact]
		public void AddIPAddressPutsTheAddressOnThisMachineUntilClose()
		{
			IPAddress address = IPAddress.Parse("10.77.0.5");
			ExtraIPv4Address added = ExtraIPv4Address.AddIPAddress(address, IPAddress.Parse("255.255.0.0"));

			Assert.NotNull(added);
			Assert.Equal(address, added);
			Assert.True(OnThisMachine(address));
			added.Close();
			Assert.False(OnThisMachine(address));
		}

		[Fact]
		public void TargetOnAConnectedSubnetAddsNothing()
		{
			int before = NetworkInterface.GetAllNetworkInterfaces().Sum(nic => nic.GetIPProperties().UnicastAddresses.Count);
			ExtraIPv4Address found = ExtraIPv4Address.AddCompatibleIPAddressIfRequired(IPAddress.Parse("192.168.50.2"));

			Assert.Equal(IPAddress.Parse("192.168.50.1"), found);
			Assert.Equal(before, NetworkInterface.GetAllNetworkInterfaces().Sum(nic => nic.GetIPProperties().UnicastAddresses.Count));
			found.Close();
		}

		[Fact]
		public void TargetOnNoConnectedSubnetGetsAnAddressOnItsSubnetUntilClose()
		{
			IPAddress target = IPAddress.Parse("172.20.0.9");
			ExtraIPv4Address added = ExtraIPv4Address.AddCompatibleIPAddressIfRequired(target);

			Assert.NotNull(added);
			Assert.NotEqual(target, added);
			byte[] bytes = added.GetAddressBytes();
			Assert.Equal(new byte[] { 172, 20 }, bytes.Take(2));
			Assert.True(OnThisMachine(added));
			added.Close();
			Assert.False(OnThisMachine(added));
		}
	}
}
