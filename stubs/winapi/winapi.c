/*
 * Stand-in for the Windows DLLs that DorteTia calls: iphlpapi.dll (GetIpAddrTable, AddIPAddress,
 * DeleteIPAddress) and kernel32.dll (GetShortPathName). It does their work on Linux, and
 * DorteTia.dll.config maps both DLL names to this library under Mono.
 */
#include <arpa/inet.h>
#include <ifaddrs.h>
#include <net/if.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_INSUFFICIENT_BUFFER 122
#define MIB_IPADDR_PRIMARY 0x0001
#define MIB_IPADDR_DISCONNECTED 0x0008
#define MAX_ADDED 256

#pragma pack(push, 1)
typedef struct
{
	uint32_t dwAddr;
	uint32_t dwIndex;
	uint32_t dwMask;
	uint32_t dwBCastAddr;
	uint32_t dwReasmSize;
	uint16_t unused1;
	uint16_t wType;
} MIB_IPADDRROW;
#pragma pack(pop)

/* Each added address, kept under its context (its index here plus one) until deleted. */
static struct
{
	uint32_t addr;
	uint32_t mask;
	uint32_t ifIndex;
} added_[MAX_ADDED];

uint32_t GetIpAddrTable(void *table, uint32_t *size, int order)
{
	struct ifaddrs *list, *ifa, *prev;
	uint32_t count = 0, needed;
	MIB_IPADDRROW *row;

	(void)order;
	if (getifaddrs(&list) != 0)
	{
		return 1;
	}
	for (ifa = list; ifa != NULL; ifa = ifa->ifa_next)
	{
		if (ifa->ifa_addr != NULL && ifa->ifa_addr->sa_family == AF_INET)
		{
			count++;
		}
	}
	needed = sizeof(uint32_t) + count * sizeof(MIB_IPADDRROW);
	if (table == NULL || *size < needed)
	{
		*size = needed;
		freeifaddrs(list);
		return ERROR_INSUFFICIENT_BUFFER;
	}
	memcpy(table, &count, sizeof(count));
	row = (MIB_IPADDRROW *)((char *)table + sizeof(uint32_t));
	for (ifa = list; ifa != NULL; ifa = ifa->ifa_next)
	{
		if (ifa->ifa_addr == NULL || ifa->ifa_addr->sa_family != AF_INET)
		{
			continue;
		}
		memset(row, 0, sizeof(*row));
		row->dwAddr = ((struct sockaddr_in *)ifa->ifa_addr)->sin_addr.s_addr;
		row->dwIndex = if_nametoindex(ifa->ifa_name);
		row->dwMask = ifa->ifa_netmask ? ((struct sockaddr_in *)ifa->ifa_netmask)->sin_addr.s_addr : 0;
		if ((ifa->ifa_flags & IFF_BROADCAST) && ifa->ifa_broadaddr != NULL)
		{
			row->dwBCastAddr = ((struct sockaddr_in *)ifa->ifa_broadaddr)->sin_addr.s_addr;
		}
		row->dwReasmSize = 65535;
		if ((ifa->ifa_flags & (IFF_UP | IFF_RUNNING)) != (IFF_UP | IFF_RUNNING))
		{
			row->wType |= MIB_IPADDR_DISCONNECTED;
		}
		/* The first address listed for an interface is its primary one. */
		row->wType |= MIB_IPADDR_PRIMARY;
		for (prev = list; prev != ifa; prev = prev->ifa_next)
		{
			if (prev->ifa_addr != NULL && prev->ifa_addr->sa_family == AF_INET && strcmp(prev->ifa_name, ifa->ifa_name) == 0)
			{
				row->wType &= ~MIB_IPADDR_PRIMARY;
				break;
			}
		}
		row++;
	}
	freeifaddrs(list);
	return 0;
}

/* Runs "ip addr add|del ADDRESS/PREFIX dev NAME"; returns the command's status. */
static int RunIpAddr(const char *verb, uint32_t addr, uint32_t mask, uint32_t ifIndex)
{
	char name[IF_NAMESIZE], address[INET_ADDRSTRLEN], command[128];

	if (if_indextoname(ifIndex, name) == NULL || inet_ntop(AF_INET, &addr, address, sizeof(address)) == NULL)
	{
		return -1;
	}
	snprintf(command, sizeof(command), "ip addr %s %s/%d dev %s 2>/dev/null", verb, address, __builtin_popcount(mask), name);
	return system(command);
}

uint32_t AddIPAddress(uint32_t address, uint32_t mask, uint32_t ifIndex, uint32_t *context, uint32_t *instance)
{
	uint32_t i;

	for (i = 0; i < MAX_ADDED && added_[i].ifIndex != 0; i++)
	{
	}
	if (i == MAX_ADDED || RunIpAddr("add", address, mask, ifIndex) != 0)
	{
		return 1;
	}
	added_[i].addr = address;
	added_[i].mask = mask;
	added_[i].ifIndex = ifIndex;
	*context = i + 1;
	*instance = i + 1;
	return 0;
}

uint32_t DeleteIPAddress(uint32_t context)
{
	uint32_t i = context - 1;

	if (context == 0 || context > MAX_ADDED || added_[i].ifIndex == 0 ||
	    RunIpAddr("del", added_[i].addr, added_[i].mask, added_[i].ifIndex) != 0)
	{
		return 1;
	}
	added_[i].ifIndex = 0;
	return 0;
}

/* Linux has no 8.3 names: the short form of an existing path is the path itself. */
uint32_t GetShortPathName(const char *longPath, char *shortPath, uint32_t size)
{
	struct stat st;
	uint32_t len;

	if (longPath == NULL || stat(longPath, &st) != 0)
	{
		return 0;
	}
	len = (uint32_t)strlen(longPath);
	if (shortPath == NULL || size <= len)
	{
		return len + 1;
	}
	memcpy(shortPath, longPath, len + 1);
	return len;
}
