/*
 * Adds extra IPv4 addresses to active network adapters through the Windows IP Helper API, and
 * removes them again on Close. Both public factories go through AddIPAddressInternal. It reads the
 * adapter address table and picks connected adapters that have a classful address. It then either
 * returns an address already on the target's network or adds one address per adapter. Addresses
 * are held as uints with the first octet in the low byte, as in the table rows, so 0x000000FF
 * selects the first octet and 0xFF000000 the last.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace DorteTia
{
	public class ExtraIPv4Address : System.Net.IPAddress
	{
		#region Dll wrapper definitions
		const ushort MIB_IPADDR_PRIMARY = 0x0001;
		const ushort MIB_IPADDR_DYNAMIC = 0x0004;
		const ushort MIB_IPADDR_DISCONNECTED = 0x0008;
		const ushort MIB_IPADDR_DELETED = 0x0040;
		const ushort MIB_IPADDR_TRANSIENT = 0x0080;

		const uint CLASS_MASK = 0x000000FF;

		/// <summary>
		/// 127 sits between the class A and class B limits, so loopback addresses get no mask.
		/// </summary>
		const uint MAX_CLASS_A_ADDRESS = 126;
		const uint MAX_LOCAL_ADDRESS = 127;
		const uint MAX_CLASS_B_ADDRESS = 191;
		const uint MAX_CLASS_C_ADDRESS = 223;

		const uint CLASS_A_NETMASK = 0x000000FF;
		const uint CLASS_B_NETMASK = 0x0000FFFF;
		const uint CLASS_C_NETMASK = 0x00FFFFFF;

		/// <summary>
		/// Holds the context handles of the addresses this object added; it is empty when an
		/// address that already existed was wrapped.
		/// </summary>
		uint[] handles_;

		[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Auto)]
		class MIB_IPADDRROW
		{
			public uint dwAddr;
			public uint dwIndex;
			public uint dwMask;
			public uint dwBCastAddr;
			public uint dwReasmSize;
			public ushort unused1;
			public ushort wType;
		};
		  
		[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Auto)]
		class MIB_IPADDRTABLE
		{
			public uint dwNumEntries;
			/// <summary>
			/// Declared with one element so OffsetOf gives where the rows start; the rows
			/// themselves are read by walking a pointer in the loop.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=1)] public MIB_IPADDRROW[] table;
		};

		[DllImport("iphlpapi.dll", SetLastError = true)]
		static extern uint AddIPAddress(uint Address, uint IpMask, uint IfIndex, out uint NTEContext, out uint NTEInstance); 

		[DllImport("iphlpapi.dll", SetLastError = true)]
		static extern uint DeleteIPAddress(uint NTEContext);

		[DllImport("iphlpapi.dll", SetLastError = true)]
		static extern uint GetIpAddrTable(IntPtr pIpAddrTable, ref uint pdwSize, int bOrder);
		#endregion

		public static ExtraIPv4Address AddIPAddress(System.Net.IPAddress addr, System.Net.IPAddress netMask)
		{
			return AddIPAddressInternal(addr, netMask, null);
		}

		public static ExtraIPv4Address AddCompatibleIPAddressIfRequired(System.Net.IPAddress target)
		{
			// Nothing is added if a connected adapter's subnet already holds the target; null
			// comes back when no address could be found or added.
			return AddIPAddressInternal(null, null, target);
		}

		private static ExtraIPv4Address AddIPAddressInternal(System.Net.IPAddress addr, System.Net.IPAddress netMask, System.Net.IPAddress target)
		{
			uint targetAddress;
			uint commonAddress;

			if (target != null)
			{
				targetAddress = IPv4AddressAsUInt(target);
				commonAddress = targetAddress & IPv4AddressNetMask(targetAddress);
			}
			else
			{
				targetAddress = 0;
				commonAddress = 0;
			}

			uint outBufLen = 0;
			IntPtr pIpAddrTable = IntPtr.Zero;

			ExtraIPv4Address extraAddr = null;

			bool workingNic = false;
			bool targetExists = false;

			// The first call, with a zero size, only fills outBufLen with the buffer size the
			// table needs; its result is ignored.
			GetIpAddrTable(pIpAddrTable, ref outBufLen, 0);

			pIpAddrTable = Marshal.AllocHGlobal((int)outBufLen);

			// The table is freed however the lookup ends.
			try
			{
				// Zero means success; on failure nothing is added and null is returned.
				if (GetIpAddrTable(pIpAddrTable, ref outBufLen, 0) == 0)
				{
					uint i;

					// dwNumEntries is the first field, so the row count is read at offset 0.
					uint n = (uint)Marshal.ReadInt32(pIpAddrTable);
					IntPtr p = new IntPtr(pIpAddrTable.ToInt64() + Marshal.OffsetOf(typeof(MIB_IPADDRTABLE), "table").ToInt64());

					MIB_IPADDRROW row = new MIB_IPADDRROW();

					List<uint> workingNics = new List<uint>();

					for (i = 0; i < n; i++)
					{
						Marshal.PtrToStructure(p, row);

						if ((row.wType & MIB_IPADDR_DISCONNECTED) == 0)
						{
							// A row matches when its subnet, under the row's own mask, equals the
							// target's classful network part.
							if ((target != null) && ((row.dwAddr & row.dwMask) == commonAddress))
							{
								targetExists = true;
								extraAddr = new ExtraIPv4Address(new uint[0], row.dwAddr);
								break;
							}
							else if (IPv4AddressNetMask(row.dwAddr) != 0)
							{
								// An adapter with several addresses is listed once; rows whose
								// first octet is 0, 127 or above 223 get mask 0 and are skipped.
								if (!workingNics.Contains(row.dwIndex))
								{
									workingNics.Add(row.dwIndex);
								}

								workingNic = true;
							}
						}

						p = new IntPtr(p.ToInt64() + Marshal.SizeOf(typeof(MIB_IPADDRROW)));
					}

					if (workingNic && !targetExists)
					{
						uint compatAddress, compatNetMask, nteContext, hostStep = 0;

						if (addr == null)
						{
							compatNetMask = IPv4AddressNetMask(targetAddress);
							compatAddress = IPv4CompatibleAddressRange(targetAddress, compatNetMask, (uint)(workingNics.Count));
							// The range holds one host number per adapter, in the last octet. Each
							// added address takes the next, so the result is the first one added.
							hostStep = 0x01000000;
						}
						else
						{
							compatAddress = IPv4AddressAsUInt(addr);
							compatNetMask = IPv4AddressAsUInt(netMask);
						}

						List<uint> addedAddresses = new List<uint>();

						foreach (uint idx in workingNics)
						{
							// Counting successes instead of attempts keeps host numbers
							// consecutive when an add fails. With an explicit address, hostStep is
							// 0, so the same address goes to every adapter.
							if (AddIPAddress(compatAddress + hostStep * (uint)addedAddresses.Count, compatNetMask, idx, out nteContext, out n) == 0)
							{
								addedAddresses.Add(nteContext);
							}
						}

						if (addedAddresses.Count > 0)
						{
							extraAddr = new ExtraIPv4Address(addedAddresses.ToArray(), compatAddress);
						}
					}
				}
			}
			finally
			{
				if (pIpAddrTable != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(pIpAddrTable);
				}
			}

			return extraAddr;
		}

		/// <summary>
		/// The uint is passed as the base class's long value, so its low byte becomes the first
		/// octet.
		/// </summary>
		private ExtraIPv4Address(uint[] handles, uint address) : base(address)
		{
			handles_ = handles;
		}

		private static uint IPv4AddressAsUInt(System.Net.IPAddress addr)
		{
			byte[] addressBytes = addr.GetAddressBytes();

			uint address = 0;
			int n;

			for (n = addressBytes.Length; n > 0; n--)
			{
				address = (address << 8) | addressBytes[n - 1];
			}

			return address;
		}

		private static uint IPv4AddressNetMask(uint addr)
		{
			uint netMask;
			// 1-126 gives 0x000000FF, 128-191 gives 0x0000FFFF and 192-223 gives 0x00FFFFFF; 0,
			// 127 and 224 and up give 0.
			uint firstByte = addr & CLASS_MASK;

			if (firstByte == 0)
			{
				netMask = 0;
			}
			else if (firstByte <= MAX_CLASS_A_ADDRESS)
			{
				netMask = CLASS_A_NETMASK;
			}
			else if (firstByte <= MAX_LOCAL_ADDRESS)
			{
				netMask = 0;
			}
			else if (firstByte <= MAX_CLASS_B_ADDRESS)
			{
				netMask = CLASS_B_NETMASK;
			}
			else if (firstByte <= MAX_CLASS_C_ADDRESS)
			{
				netMask = CLASS_C_NETMASK;
			}
			else
			{
				netMask = 0;
			}

			return netMask;
		}

		private static uint IPv4CompatibleAddressRange(uint targetAddress, uint netMask, uint numberRequired)
		{
			NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
			uint compatAddress = 0;

			if ((nics != null) && (nics.Length > 0))
			{
				// Wider masks are narrowed to /24, so the first three octets always come from the
				// target and only the last octet is chosen here.
				if (netMask < CLASS_C_NETMASK)
				{
					netMask = CLASS_C_NETMASK;
				}

				NetworkInterface seedNic = Array.Find(nics, nic => nic.GetPhysicalAddress().GetAddressBytes().Length >= 4);
				byte[] physicalAddress = (seedNic == null) ? new byte[4] : seedNic.GetPhysicalAddress().GetAddressBytes();

				// The last four bytes of the physical address of the first adapter that has at least
				// four bytes seed the host part, or zeros when no adapter has four.
				for (int j = physicalAddress.Length; j > physicalAddress.Length - 4; j--)
				{
					compatAddress = (compatAddress << 8) | physicalAddress[j - 1];
				}

				compatAddress = (compatAddress & ~netMask) | (targetAddress & netMask);

				uint sampleHostOctet = (compatAddress & 0xFF000000) >> 24;
				uint targetHostOctet = (targetAddress & 0xFF000000) >> 24;

				// Host 0 becomes 1, and a range that would reach 255 is shifted down so that the
				// last host stays at most 254; for example, 254 with two adapters becomes 253.
				if (sampleHostOctet == 0)
				{
					sampleHostOctet = 1;
				}
				else if (sampleHostOctet + numberRequired - 1 >= 255)
				{
					sampleHostOctet = 255 - numberRequired;
				}

				// If the target's own host number falls in the range, the range restarts at 3 for
				// targets above .128, or at 131 otherwise.
				if ((sampleHostOctet <= targetHostOctet) && (sampleHostOctet + numberRequired > targetHostOctet))
				{
					if ((targetAddress & 0xFF000000) > 0x80000000)
					{
						sampleHostOctet = 3;
					}
					else
					{
						sampleHostOctet = 131;
					}
				}

				compatAddress = (compatAddress & CLASS_C_NETMASK) | (sampleHostOctet << 24);
			}

			return compatAddress;
		}

		public void Close()
		{
			// An object that wrapped an existing address has no handles, so this removes nothing.
			foreach (uint handle in handles_)
			{
				DeleteIPAddress(handle);
			}
		}
	}
}
