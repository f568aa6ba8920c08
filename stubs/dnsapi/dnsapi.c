/* libdnsapi.so: stand-in for the Windows DNS client dnsapi.dll (DnsQuery_W and
 * DnsRecordListFree) for NetBench under Mono on Linux. It asks the system resolver
 * (libresolv, so /etc/resolv.conf applies) and returns the answer records as a list of
 * Windows DNS_RECORD_W structures with UTF-16 strings.
 *
 * Build: gcc -shared -fPIC -O2 -Wall -o libdnsapi.so dnsapi.c -lresolv
 */
#include <stddef.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <netinet/in.h>
#include <arpa/nameser.h>
#include <resolv.h>

/* Windows return codes */
#define ERROR_INVALID_PARAMETER 87
#define ERROR_TIMEOUT_NO_ANSWER 1460  /* ERROR_TIMEOUT: no answer came */
#define DNS_ERROR_RCODE_SERVER_FAILURE 9002
#define DNS_ERROR_RCODE_NAME_ERROR 9003
#define DNS_INFO_NO_RECORDS 9501
#define DNS_ERROR_BAD_PACKET 9502

/* Flags: Section = answer (1), CharSet = Unicode (1 << 3) */
#define RECORD_FLAGS 0x9

/* DNS_RECORD_W as Windows lays it out. */
typedef struct DnsRecord {
    struct DnsRecord *pNext;
    uint16_t *pName;
    uint16_t wType;
    uint16_t wDataLength;
    uint32_t Flags;
    uint32_t dwTtl;
    uint32_t dwReserved;
    union {
        uint8_t A[4];                       /* network order */
        uint8_t AAAA[16];                   /* network order */
        uint16_t *pNameHost;                /* CNAME, PTR */
        struct {
            uint16_t *pNameExchange;
            uint16_t wPreference;
        } MX;
        struct {
            uint32_t dwStringCount;
            uint16_t *pStringArray[1];      /* really dwStringCount entries */
        } TXT;
    } Data;
} DnsRecord;

/* The C# reader: type at 2*ptr, TTL at type+8, data at type+16, TXT array at data+ptr. */
_Static_assert(offsetof(DnsRecord, wType) == 2 * sizeof(void *), "wType");
_Static_assert(offsetof(DnsRecord, dwTtl) == offsetof(DnsRecord, wType) + 8, "dwTtl");
_Static_assert(offsetof(DnsRecord, Data) == offsetof(DnsRecord, wType) + 16, "Data");
_Static_assert(offsetof(DnsRecord, Data.MX.wPreference) == offsetof(DnsRecord, Data) + sizeof(void *), "MX");
_Static_assert(offsetof(DnsRecord, Data.TXT.pStringArray) == offsetof(DnsRecord, Data) + sizeof(void *), "TXT");
#if defined(__x86_64__)
_Static_assert(offsetof(DnsRecord, pName) == 8 && offsetof(DnsRecord, wType) == 16 &&
               offsetof(DnsRecord, wDataLength) == 18 && offsetof(DnsRecord, Flags) == 20 &&
               offsetof(DnsRecord, dwTtl) == 24 && offsetof(DnsRecord, dwReserved) == 28 &&
               offsetof(DnsRecord, Data) == 32 && offsetof(DnsRecord, Data.MX.wPreference) == 40 &&
               offsetof(DnsRecord, Data.TXT.pStringArray) == 40, "x86_64 layout");
#endif

#define TXT_ARRAY(r) ((uint16_t **)((char *)(r) + offsetof(DnsRecord, Data.TXT.pStringArray)))

/* UTF-8 bytes -> new NUL-terminated UTF-16 string (invalid bytes become U+FFFD). */
static uint16_t *to_utf16(const unsigned char *s, size_t len)
{
    uint16_t *out = malloc((len + 1) * sizeof(uint16_t)), *o = out;
    size_t i = 0;
    if (!out)
        return NULL;
    while (i < len) {
        uint32_t c = s[i];
        size_t n = 0, k;
        if (c < 0x80) { *o++ = c; i++; continue; }
        if ((c & 0xE0) == 0xC0) { n = 1; c &= 0x1F; }
        else if ((c & 0xF0) == 0xE0) { n = 2; c &= 0x0F; }
        else if ((c & 0xF8) == 0xF0) { n = 3; c &= 0x07; }
        for (k = 1; k <= n && i + k < len && (s[i + k] & 0xC0) == 0x80; k++)
            c = (c << 6) | (s[i + k] & 0x3F);
        if (n == 0 || k <= n || c > 0x10FFFF) { *o++ = 0xFFFD; i++; continue; }
        i += n + 1;
        if (c >= 0x10000) {
            c -= 0x10000;
            *o++ = 0xD800 | (c >> 10);
            *o++ = 0xDC00 | (c & 0x3FF);
        } else {
            *o++ = c;
        }
    }
    *o = 0;
    return out;
}

/* UTF-16 -> UTF-8 into buf; returns 0 on success, -1 if it does not fit. */
static int from_utf16(const uint16_t *s, char *buf, size_t size)
{
    size_t n = 0;
    for (; *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00);
            s++;
        }
        unsigned char tmp[4];
        int len;
        if (c < 0x80) { tmp[0] = c; len = 1; }
        else if (c < 0x800) { tmp[0] = 0xC0 | (c >> 6); tmp[1] = 0x80 | (c & 0x3F); len = 2; }
        else if (c < 0x10000) { tmp[0] = 0xE0 | (c >> 12); tmp[1] = 0x80 | ((c >> 6) & 0x3F); tmp[2] = 0x80 | (c & 0x3F); len = 3; }
        else { tmp[0] = 0xF0 | (c >> 18); tmp[1] = 0x80 | ((c >> 12) & 0x3F); tmp[2] = 0x80 | ((c >> 6) & 0x3F); tmp[3] = 0x80 | (c & 0x3F); len = 4; }
        if (n + len >= size)
            return -1;
        memcpy(buf + n, tmp, len);
        n += len;
    }
    buf[n] = 0;
    return 0;
}

/* A compressed domain name at p in the message -> UTF-16, without the trailing dot. */
static uint16_t *name_at(ns_msg *msg, const unsigned char *p)
{
    char name[NS_MAXDNAME];
    if (ns_name_uncompress(ns_msg_base(*msg), ns_msg_end(*msg), p, name, sizeof name) < 0)
        return NULL;
    return to_utf16((unsigned char *)name, strlen(name));
}

void DnsRecordListFree(void *list, int freeType)
{
    DnsRecord *r = list, *next;
    (void)freeType;
    for (; r; r = next) {
        next = r->pNext;
        free(r->pName);
        switch (r->wType) {
        case ns_t_cname:
        case ns_t_ptr:
            free(r->Data.pNameHost);
            break;
        case ns_t_mx:
            free(r->Data.MX.pNameExchange);
            break;
        case ns_t_txt:
            for (uint32_t i = 0; i < r->Data.TXT.dwStringCount; i++)
                free(TXT_ARRAY(r)[i]);
            break;
        }
        free(r);
    }
}

/* One answer record -> new DnsRecord, or NULL when its type is not supported (or bad). */
static DnsRecord *make_record(ns_msg *msg, ns_rr *rr)
{
    uint16_t type = ns_rr_type(*rr);
    const unsigned char *rd = ns_rr_rdata(*rr);
    uint16_t rdlen = ns_rr_rdlen(*rr);
    size_t size = sizeof(DnsRecord);
    uint32_t count = 0;
    DnsRecord *r;

    if (type == ns_t_txt) {
        for (size_t i = 0; i < rdlen; i += 1 + rd[i])
            count++;
        size_t need = offsetof(DnsRecord, Data.TXT.pStringArray) + count * sizeof(uint16_t *);
        if (need > size)
            size = need;
    } else if (!(type == ns_t_a && rdlen == 4) && !(type == ns_t_aaaa && rdlen == 16) &&
               type != ns_t_cname && type != ns_t_ptr && !(type == ns_t_mx && rdlen > 2)) {
        return NULL;
    }

    r = calloc(1, size);
    if (!r)
        return NULL;
    r->wType = type;
    r->Flags = RECORD_FLAGS;
    r->dwTtl = ns_rr_ttl(*rr);
    r->pName = to_utf16((const unsigned char *)ns_rr_name(*rr), strlen(ns_rr_name(*rr)));

    switch (type) {
    case ns_t_a:
    case ns_t_aaaa:
        memcpy(r->Data.AAAA, rd, rdlen);
        r->wDataLength = rdlen;
        break;
    case ns_t_cname:
    case ns_t_ptr:
        r->Data.pNameHost = name_at(msg, rd);
        r->wDataLength = sizeof(r->Data.pNameHost);
        if (!r->Data.pNameHost)
            goto bad;
        break;
    case ns_t_mx:
        r->Data.MX.wPreference = ns_get16(rd);
        r->Data.MX.pNameExchange = name_at(msg, rd + 2);
        r->wDataLength = sizeof(r->Data.MX);
        if (!r->Data.MX.pNameExchange)
            goto bad;
        break;
    case ns_t_txt: {
        const unsigned char *p = rd, *end = rd + rdlen;
        r->wDataLength = size - offsetof(DnsRecord, Data);
        for (; p < end && r->Data.TXT.dwStringCount < count; p += 1 + *p) {
            if (p + 1 + *p > end)
                goto bad;
            if (!(TXT_ARRAY(r)[r->Data.TXT.dwStringCount] = to_utf16(p + 1, *p)))
                goto bad;
            r->Data.TXT.dwStringCount++;
        }
        break;
    }
    }
    if (r->pName)
        return r;
bad:
    DnsRecordListFree(r, 0);
    return NULL;
}

int DnsQuery_W(const uint16_t *name, uint16_t type, uint32_t options, void *extra,
               void **results, void *reserved)
{
    char qname[NS_MAXDNAME];
    unsigned char query[NS_PACKETSZ];
    unsigned char *answer;
    struct __res_state st;
    int qlen, alen;
    ns_msg msg;
    DnsRecord *head = NULL, **tail = &head;

    (void)options; (void)extra; (void)reserved;
    if (!results)
        return ERROR_INVALID_PARAMETER;
    *results = NULL;
    if (!name || !*name || from_utf16(name, qname, sizeof qname) < 0)
        return ERROR_INVALID_PARAMETER;

    memset(&st, 0, sizeof st);
    if (res_ninit(&st) < 0) {
        res_nclose(&st);
        return ERROR_TIMEOUT_NO_ANSWER;
    }
    /* glibc's res_nsend hides SERVFAIL/NOTIMP/REFUSED answers (it returns -1 as if no answer
     * came) unless pfcode is set, as dig does; then it returns the answer and we see its rcode. */
    st.pfcode = 1;
    answer = malloc(NS_MAXMSG);
    qlen = res_nmkquery(&st, ns_o_query, qname, ns_c_in, type, NULL, 0, NULL, query, sizeof query);
    alen = (qlen < 0 || !answer) ? -1 : res_nsend(&st, query, qlen, answer, NS_MAXMSG);
    res_nclose(&st);
    if (qlen < 0) {
        free(answer);
        return ERROR_INVALID_PARAMETER;
    }
    if (alen < 0) {
        free(answer);
        return ERROR_TIMEOUT_NO_ANSWER;
    }
    if (ns_initparse(answer, alen, &msg) < 0) {
        free(answer);
        return DNS_ERROR_BAD_PACKET;
    }

    switch (ns_msg_getflag(msg, ns_f_rcode)) {
    case ns_r_noerror:
        break;
    case ns_r_nxdomain:
        free(answer);
        return DNS_ERROR_RCODE_NAME_ERROR;
    default:
        free(answer);
        return DNS_ERROR_RCODE_SERVER_FAILURE;
    }

    for (int i = 0; i < ns_msg_count(msg, ns_s_an); i++) {
        ns_rr rr;
        DnsRecord *r;
        if (ns_parserr(&msg, ns_s_an, i, &rr) < 0)
            break;
        if (ns_rr_class(rr) != ns_c_in || !(r = make_record(&msg, &rr)))
            continue;
        *tail = r;
        tail = &r->pNext;
    }
    free(answer);

    if (!head)
        return DNS_INFO_NO_RECORDS;
    *results = head;
    return 0;
}
