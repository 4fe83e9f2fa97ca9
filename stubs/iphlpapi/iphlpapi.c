/*
 * Stand-in for Windows' iphlpapi.dll: only SendARP, which RMBrowseTool calls through DllImport.
 * Mono loads it as libiphlpapi.dll.so from the program's folder. It answers from the kernel's
 * ARP table (/proc/net/arp) instead of sending an ARP request.
 */
#include <stdio.h>
#include <string.h>
#include <arpa/inet.h>

#define NO_ERROR 0
#define ERROR_BAD_NET_NAME 67
#define ERROR_INVALID_PARAMETER 87

/* dest_ip is an IPv4 address in network byte order; src_ip is ignored. */
int SendARP(unsigned int dest_ip, unsigned int src_ip, unsigned char *mac, int *mac_len)
{
    struct in_addr addr;
    char wanted[INET_ADDRSTRLEN];
    char line[256], ip[64], hw[64];
    unsigned int type, flags, m[6];
    int found = 0, i;
    FILE *arp;

    (void)src_ip;
    if (mac == NULL || mac_len == NULL || *mac_len < 6)
        return ERROR_INVALID_PARAMETER;
    addr.s_addr = dest_ip;
    inet_ntop(AF_INET, &addr, wanted, sizeof(wanted));

    arp = fopen("/proc/net/arp", "r");
    if (arp == NULL)
        return ERROR_BAD_NET_NAME;
    /* The first line is the column header. Flag 0x2 marks a complete entry. */
    fgets(line, sizeof(line), arp);
    while (!found && fgets(line, sizeof(line), arp) != NULL) {
        if (sscanf(line, "%63s 0x%x 0x%x %63s", ip, &type, &flags, hw) == 4 &&
            strcmp(ip, wanted) == 0 && (flags & 0x2) &&
            sscanf(hw, "%x:%x:%x:%x:%x:%x", &m[0], &m[1], &m[2], &m[3], &m[4], &m[5]) == 6) {
            for (i = 0; i < 6; i++)
                mac[i] = (unsigned char)m[i];
            *mac_len = 6;
            found = 1;
        }
    }
    fclose(arp);
    return found ? NO_ERROR : ERROR_BAD_NET_NAME;
}
