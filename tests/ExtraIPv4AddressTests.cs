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

			// The lab's two working adapters get one address each. The range is seeded by lab1's
			// physical address, whose last octet, 00, moves up to 1.
			IPAddress second = IPAddress.Parse("172.20.0.2");
			Assert.Equal(IPAddress.Parse("172.20.0.1"), added);
			Assert.True(OnThisMachine(added));
			Assert.True(OnThisMachine(second));
			added.Close();
			Assert.False(OnThisMachine(added));
			Assert.False(OnThisMachine(second));
		}
	}
}
