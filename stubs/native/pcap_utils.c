/* Stand-in for pcap_utils_dll: writes each redirect as two packets (the original and the redirected
 * flow) into a classic pcap file of raw IP packets, and logs to a size-capped file. */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/time.h>

/* Address families in the numbering the C# wrapper passes (the Windows socket values). */
#define FAMILY_INET 2
#define FAMILY_INET6 23
#define LINKTYPE_RAW 101

enum { LEVEL_DEBUG, LEVEL_INFO, LEVEL_WARN, LEVEL_ERROR };

static char log_path[4096];
static unsigned int log_size_limit;
static unsigned int log_level;
static int capture_enabled;

static void log_line(unsigned int level, const char *format, ...)
{
    static const char *names[] = { "DEBUG", "INFO", "WARN", "ERROR" };
    char line[1024];
    struct stat st;
    va_list args;

    if (log_path[0] == '\0' || level < log_level)
        return;
    int length = snprintf(line, sizeof line - 1, "[%s] ", names[level]);
    va_start(args, format);
    vsnprintf(line + length, sizeof line - 1 - length, format, args);
    va_end(args);
    strcat(line, "\n");
    long size = stat(log_path, &st) == 0 ? (long)st.st_size : 0;
    if (size + (long)strlen(line) > (long)log_size_limit)
        return;
    FILE *file = fopen(log_path, "a");
    if (file != NULL) {
        fputs(line, file);
        fclose(file);
    }
}

void pcapUtilsInitLog(const char *filePath, unsigned int sizeInBytes, unsigned int level)
{
    snprintf(log_path, sizeof log_path, "%s", filePath != NULL ? filePath : "");
    log_size_limit = sizeInBytes;
    log_level = level;
}

int pcapUtilsInit(void)
{
    capture_enabled = 1;
    log_line(LEVEL_INFO, "capture enabled");
    return 1;
}

void pcapUtilsFree(void)
{
    capture_enabled = 0;
    log_line(LEVEL_INFO, "capture disabled");
}

int isCaptureEnabled(void)
{
    return capture_enabled;
}

void *pcapRedirectDumpCreate(const char *pcapPathName)
{
    struct {
        uint32_t magic;
        uint16_t version_major, version_minor;
        int32_t thiszone;
        uint32_t sigfigs, snaplen, network;
    } header = { 0xa1b2c3d4, 2, 4, 0, 0, 65535, LINKTYPE_RAW };

    FILE *file = fopen(pcapPathName, "wb");
    if (file == NULL) {
        log_line(LEVEL_ERROR, "cannot create %s", pcapPathName);
        return NULL;
    }
    fwrite(&header, sizeof header, 1, file);
    log_line(LEVEL_INFO, "dump %s created", pcapPathName);
    return file;
}

void pcapRedirectDumpFree(void *handle)
{
    if (handle != NULL)
        fclose(handle);
}

static void put16(uint8_t *at, unsigned int value)
{
    at[0] = (uint8_t)(value >> 8);
    at[1] = (uint8_t)value;
}

/* Builds one IP + TCP/UDP header into packet; returns its length, or 0 when it cannot. */
static int build_packet(uint8_t *packet, int af, unsigned int ipproto, const char *srcIp, int srcPort,
                        const char *destIp, int destPort)
{
    int ip_length, l4_length;

    if (ipproto == IPPROTO_TCP)
        l4_length = 20;
    else if (ipproto == IPPROTO_UDP)
        l4_length = 8;
    else
        return 0;
    memset(packet, 0, 60);
    if (af == FAMILY_INET) {
        ip_length = 20;
        packet[0] = 0x45;
        put16(packet + 2, (unsigned int)(ip_length + l4_length));
        packet[8] = 64;
        packet[9] = (uint8_t)ipproto;
        if (inet_pton(AF_INET, srcIp, packet + 12) != 1 || inet_pton(AF_INET, destIp, packet + 16) != 1)
            return 0;
        uint32_t sum = 0;
        for (int i = 0; i < ip_length; i += 2)
            sum += (uint32_t)(packet[i] << 8 | packet[i + 1]);
        while (sum >> 16)
            sum = (sum & 0xffff) + (sum >> 16);
        put16(packet + 10, ~sum & 0xffff);
    } else if (af == FAMILY_INET6) {
        ip_length = 40;
        packet[0] = 0x60;
        put16(packet + 4, (unsigned int)l4_length);
        packet[6] = (uint8_t)ipproto;
        packet[7] = 64;
        if (inet_pton(AF_INET6, srcIp, packet + 8) != 1 || inet_pton(AF_INET6, destIp, packet + 24) != 1)
            return 0;
    } else {
        return 0;
    }

    uint8_t *l4 = packet + ip_length;
    put16(l4, (unsigned int)srcPort);
    put16(l4 + 2, (unsigned int)destPort);
    if (ipproto == IPPROTO_TCP) {
        l4[12] = 5 << 4;
        l4[13] = 0x02;
        put16(l4 + 14, 65535);
    } else {
        put16(l4 + 4, (unsigned int)l4_length);
    }
    return ip_length + l4_length;
}

static void write_record(FILE *file, const uint8_t *packet, int length)
{
    struct timeval now;
    gettimeofday(&now, NULL);
    uint32_t record[4] = { (uint32_t)now.tv_sec, (uint32_t)now.tv_usec, (uint32_t)length, (uint32_t)length };
    fwrite(record, sizeof record, 1, file);
    fwrite(packet, (size_t)length, 1, file);
}

int pcapRedirectDumpByStr(void *handle, int af, unsigned int ipproto, const char *origSrcIp, int origSrcPort,
                          const char *origDestIp, int origDestPort, const char *srcIp, int srcPort,
                          const char *destIp, int destPort)
{
    uint8_t original[60], redirected[60];
    if (handle == NULL)
        return 0;
    int original_length = build_packet(original, af, ipproto, origSrcIp, origSrcPort, origDestIp, origDestPort);
    int redirected_length = build_packet(redirected, af, ipproto, srcIp, srcPort, destIp, destPort);
    if (original_length == 0 || redirected_length == 0) {
        log_line(LEVEL_WARN, "cannot dump redirect: family %d, protocol %u, %s -> %s", af, ipproto, origSrcIp, origDestIp);
        return 0;
    }
    write_record(handle, original, original_length);
    write_record(handle, redirected, redirected_length);
    fflush(handle);
    return 1;
}
