/*
 * 블루투스 라디오 대역 — Windows 의 ws2_32.dll(AF_BTH RFCOMM 소켓), bthprops.cpl(라디오·페어링 목록),
 * kernel32.dll(CloseHandle) 대신 Mono 가 부르는 작은 C 라이브러리.
 * BtNative 가 선언한 함수만, BtNative 가 64비트 Mono 에서 넘기는 모양 그대로 받고 채운다.
 *
 * - RFCOMM 소켓은 127.0.0.1 의 TCP 소켓이 된다 (채널 번호 = TCP 포트).
 * - BTSTUB_DIR 폴더가 "공중"이다: 라디오마다 <주소>.radio (이름), 기다리는 라디오는 <주소>.sdp (포트).
 *   이 폴더의 다른 라디오들이 페어링된 기기로 보인다. 포트 0 으로 붙으면 .sdp 를 찾아 붙는다.
 * - 이 라디오: BTSTUB_NAME, BTSTUB_ADDR ("00:11:22:33:44:55"). 환경 변수는 부를 때마다 읽는다.
 *
 * connect·bind 같은 이름은 libc 와 겹친다: C 이름은 ws_connect 처럼 따로 두고 __asm__ 으로 Windows 이름을
 * 내보낸다. Mono 는 이 라이브러리를 RTLD_LOCAL 로 열어 자기 소켓은 그대로 libc 로 가고, 여기 안의 진짜
 * TCP 는 syscall() 로 커널에 바로 간다 (자기 자신을 부르지 않는다).
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <netinet/in.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

#define AF_BTH 32
#define BTHPROTO_RFCOMM 3
#define BT_PORT_ANY 0xFFFFFFFFu
#define SOCKET_ERROR (-1)
#define INVALID_SOCKET ((intptr_t)-1)

/* Winsock 오류 번호 */
#define WSAEFAULT 10014
#define WSAEINVAL 10022
#define WSAEMFILE 10024
#define WSAENOTSOCK 10038
#define WSAEAFNOSUPPORT 10047
#define WSAETIMEDOUT 10060
#define WSAECONNREFUSED 10061
#define WSASERVICE_NOT_FOUND 10108

#define ERROR_INVALID_HANDLE 6
#define ERROR_REVISION_MISMATCH 1306

/* ── BtNative 가 넘기는 모양 (64비트) ── */
#pragma pack(push, 1)
typedef struct { uint16_t af; uint64_t addr; uint8_t guid[16]; uint32_t port; } sockaddr_bth;
#pragma pack(pop)
typedef struct { uint16_t v[8]; } systemtime;
typedef struct
{
    int32_t dwSize; uint64_t Address; uint32_t cls;
    int32_t fConnected, fRemembered, fAuthenticated;
    systemtime seen, used; uint16_t name[248];
} device_info;
typedef struct
{
    int32_t dwSize, fAuth, fRemembered, fUnknown, fConnected, fInquiry;
    uint8_t timeout; void *radio;
} search_params;
typedef struct { int32_t dwSize; } radio_params;
typedef struct { int32_t dwSize; uint64_t address; uint16_t name[248]; uint32_t cls; uint16_t lmp, manufacturer; } radio_info;
typedef struct { void *addr; int32_t len; } socket_address;
typedef struct { socket_address local, remote; int32_t socketType, protocol; } csaddr_info;
typedef struct
{
    int32_t dwSize; uint16_t *instanceName; void *classId, *version; uint16_t *comment;
    int32_t nameSpace; void *provider, *context; int32_t nProtocols; void *protocols, *query;
    int32_t nCsAddrs; csaddr_info *csa; int32_t outFlags; void *blob;
} wsaqueryset;
typedef struct { uint16_t version, highVersion, maxSockets, maxUdp; void *vendor; char desc[257]; char status[129]; } wsadata;

_Static_assert(sizeof(sockaddr_bth) == 30, "SOCKADDR_BTH");
_Static_assert(sizeof(device_info) == 560, "BLUETOOTH_DEVICE_INFO");
_Static_assert(sizeof(search_params) == 40, "BLUETOOTH_DEVICE_SEARCH_PARAMS");
_Static_assert(sizeof(radio_info) == 520, "BLUETOOTH_RADIO_INFO");
_Static_assert(sizeof(csaddr_info) == 40, "CSADDR_INFO");
_Static_assert(sizeof(wsaqueryset) == 120, "WSAQUERYSET");

/* ── 이 라디오와 공중 ── */

static __thread int wsa_error;

static int fail(int code) { wsa_error = code; return SOCKET_ERROR; }

static int from_errno(int e)
{
    switch (e)
    {
    case EINTR: return 10004;
    case EFAULT: return WSAEFAULT;
    case EMFILE: return WSAEMFILE;
    case EBADF: case ENOTSOCK: return WSAENOTSOCK;
    case EADDRINUSE: return 10048;
    case ECONNRESET: case EPIPE: return 10054;
    case ENOTCONN: return 10057;
    case ETIMEDOUT: return WSAETIMEDOUT;
    case ECONNREFUSED: return WSAECONNREFUSED;
    case EHOSTUNREACH: return 10065;
    }
    return WSAEINVAL;
}

static const char *air(void)
{
    const char *d = getenv("BTSTUB_DIR");
    return d && *d ? d : "/tmp/btstub";
}

static uint64_t parse_addr(const char *s)
{
    uint64_t v = 0;
    int n = 0;
    for (; s && *s; s++)
    {
        int h = *s >= '0' && *s <= '9' ? *s - '0' : *s >= 'a' && *s <= 'f' ? *s - 'a' + 10
            : *s >= 'A' && *s <= 'F' ? *s - 'A' + 10 : -1;
        if (*s == ':' || *s == '-') continue;
        if (h < 0 || ++n > 12) return 0;
        v = (v << 4) | (uint64_t)h;
    }
    return n == 12 ? v : 0;
}

static uint64_t my_addr(void)
{
    uint64_t a = parse_addr(getenv("BTSTUB_ADDR"));
    return a ? a : 0x000000000001ull;
}

static const char *my_name(void)
{
    const char *n = getenv("BTSTUB_NAME");
    return n && *n ? n : "milaVik-PC";
}

static void path_of(char *out, size_t size, uint64_t addr, const char *ext)
{
    snprintf(out, size, "%s/%012llX.%s", air(), (unsigned long long)addr, ext);
}

static void make_dirs(const char *dir)
{
    char p[4096];
    snprintf(p, sizeof p, "%s", dir);
    for (char *c = p + 1; *c; c++)
        if (*c == '/') { *c = 0; mkdir(p, 0777); *c = '/'; }
    mkdir(p, 0777);
}

/* 다른 쪽이 반쯤 쓴 파일을 읽지 않게: 임시 파일에 쓰고 이름을 바꾼다. */
static int write_file(const char *path, const char *text)
{
    char tmp[4200];
    make_dirs(air());
    snprintf(tmp, sizeof tmp, "%s.%d.tmp", path, (int)syscall(SYS_gettid));
    FILE *f = fopen(tmp, "w");
    if (!f) return -1;
    fputs(text, f);
    if (fclose(f) != 0) { unlink(tmp); return -1; }
    return rename(tmp, path);
}

static int read_file(const char *path, char *out, size_t size)
{
    FILE *f = fopen(path, "r");
    if (!f) return -1;
    size_t n = fread(out, 1, size - 1, f);
    fclose(f);
    out[n] = 0;
    while (n > 0 && (out[n - 1] == '\n' || out[n - 1] == '\r')) out[--n] = 0;
    return 0;
}

/* 이 라디오를 공중에 알린다 — 물을 때마다 (이름이 바뀌었을 수 있다). */
static void announce(void)
{
    char p[4096];
    path_of(p, sizeof p, my_addr(), "radio");
    write_file(p, my_name());
}

/* UTF-8 → UTF-16, 끝에 0. */
static void utf16(const char *s, uint16_t *out, int max)
{
    const unsigned char *u = (const unsigned char *)s;
    int n = 0;
    while (*u && n < max - 2)
    {
        uint32_t c;
        int more;
        if (*u < 0x80) { c = *u; more = 0; }
        else if ((*u & 0xE0) == 0xC0) { c = *u & 0x1F; more = 1; }
        else if ((*u & 0xF0) == 0xE0) { c = *u & 0x0F; more = 2; }
        else if ((*u & 0xF8) == 0xF0) { c = *u & 0x07; more = 3; }
        else { u++; continue; }
        u++;
        for (; more > 0 && (*u & 0xC0) == 0x80; more--, u++) c = (c << 6) | (*u & 0x3F);
        if (more > 0) continue;
        if (c >= 0x10000)
        {
            c -= 0x10000;
            out[n++] = (uint16_t)(0xD800 | (c >> 10));
            out[n++] = (uint16_t)(0xDC00 | (c & 0x3FF));
        }
        else out[n++] = (uint16_t)c;
    }
    out[n] = 0;
}

/* ── 소켓 손잡이: fd 에 세대 번호를 붙인다 ──
 * Windows 소켓은 닫은 뒤 곧바로 다시 쓰이지 않지만 fd 번호는 바로 다시 쓰인다. 낡은 손잡이가
 * 남아 있을 수 있으니, 그것으로 남의 fd(X 연결 등)를 닫지 않게 세대가 맞을 때만 fd 로 푼다. */

#define MAX_FD 65536
static uint32_t gens[MAX_FD];
static uint32_t users[MAX_FD];      /* 이 fd 로 지금 부르는 중인 수 — 닫기는 모두 끝난 뒤로 미룬다 */
static uint8_t doomed[MAX_FD];
static uint32_t next_gen = 1;
static pthread_mutex_t gen_lock = PTHREAD_MUTEX_INITIALIZER;

static intptr_t adopt(int fd)
{
    if (fd < 0) { fail(from_errno(errno)); return INVALID_SOCKET; }
    if (fd >= MAX_FD) { close(fd); fail(WSAEMFILE); return INVALID_SOCKET; }
    pthread_mutex_lock(&gen_lock);
    uint32_t g = next_gen++;
    if (next_gen == 0) next_gen = 1;
    gens[fd] = g;
    pthread_mutex_unlock(&gen_lock);
    return (intptr_t)(((uint64_t)g << 32) | (uint32_t)fd);
}

static int fd_of(intptr_t s)
{
    uint64_t h = (uint64_t)s;
    uint32_t fd = (uint32_t)h, g = (uint32_t)(h >> 32);
    int ok = 0;
    if (fd < MAX_FD && g != 0)
    {
        pthread_mutex_lock(&gen_lock);
        ok = gens[fd] == g;
        if (ok) users[fd]++;
        pthread_mutex_unlock(&gen_lock);
    }
    if (!ok) { fail(WSAENOTSOCK); return -1; }
    return (int)fd;
}

/* fd_of 로 쥔 fd 를 놓는다 (HELD 변수가 범위를 벗어날 때). 다른 스레드가 부르는 중에 닫히면 그 fd 가
 * 곧바로 남(프로그램의 다른 소켓)에게 다시 쓰여 엉뚱한 데서 읽고 쓰게 되니, 마지막으로 놓는 쪽이 닫는다. */
static void put(int *fd)
{
    if (*fd < 0) return;
    pthread_mutex_lock(&gen_lock);
    if (--users[*fd] == 0 && doomed[*fd]) { doomed[*fd] = 0; close(*fd); }
    pthread_mutex_unlock(&gen_lock);
}
#define HELD __attribute__((cleanup(put)))

static int read_bth(const void *name, int len, sockaddr_bth *a)
{
    if (!name || len < (int)sizeof *a) return fail(WSAEFAULT);
    memcpy(a, name, sizeof *a);
    if (a->af != AF_BTH) return fail(WSAEAFNOSUPPORT);
    return 0;
}

static void loopback(struct sockaddr_in *in, uint32_t port)
{
    memset(in, 0, sizeof *in);
    in->sin_family = AF_INET;
    in->sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    in->sin_port = htons((uint16_t)port);
}

/* ── ws2_32.dll ── */

/* libc 와 겹치는 이름들 */
EXPORT int ws_bind(intptr_t s, const void *name, int len) __asm__("bind");
EXPORT int ws_getsockname(intptr_t s, void *name, int *len) __asm__("getsockname");
EXPORT int ws_listen(intptr_t s, int backlog) __asm__("listen");
EXPORT intptr_t ws_accept(intptr_t s, void *addr, int *len) __asm__("accept");
EXPORT int ws_connect(intptr_t s, const void *name, int len) __asm__("connect");
EXPORT int ws_send(intptr_t s, const void *buf, int len, int flags) __asm__("send");
EXPORT int ws_recv(intptr_t s, void *buf, int len, int flags) __asm__("recv");

EXPORT int WSAStartup(uint16_t version, wsadata *data)
{
    if (!data) return WSAEFAULT;
    memset(data, 0, sizeof *data);
    data->version = version < 0x0202 ? version : 0x0202;
    data->highVersion = 0x0202;
    snprintf(data->desc, sizeof data->desc, "btstub RFCOMM over TCP 127.0.0.1");
    snprintf(data->status, sizeof data->status, "Running");
    announce();
    return 0;
}

EXPORT int WSACleanup(void) { return 0; }

EXPORT int WSAGetLastError(void) { return wsa_error; }

EXPORT intptr_t WSASocket(int af, int type, int protocol, void *info, uint32_t group, uint32_t flags)
{
    (void)info; (void)group; (void)flags;
    if (af != AF_BTH || type != SOCK_STREAM || protocol != BTHPROTO_RFCOMM) { fail(WSAEAFNOSUPPORT); return INVALID_SOCKET; }
    return adopt(socket(AF_INET, SOCK_STREAM | SOCK_CLOEXEC, 0));
}

EXPORT int ws_bind(intptr_t s, const void *name, int len)
{
    sockaddr_bth a;
    struct sockaddr_in in;
    int fd HELD = fd_of(s);
    if (fd < 0 || read_bth(name, len, &a) != 0) return SOCKET_ERROR;
    loopback(&in, a.port == BT_PORT_ANY ? 0 : a.port);
    if (syscall(SYS_bind, fd, &in, sizeof in) != 0) return fail(from_errno(errno));
    return 0;
}

EXPORT int ws_getsockname(intptr_t s, void *name, int *len)
{
    struct sockaddr_in in;
    socklen_t n = sizeof in;
    sockaddr_bth a;
    int fd HELD = fd_of(s);
    if (fd < 0) return SOCKET_ERROR;
    if (!name || !len || *len < (int)sizeof a) return fail(WSAEFAULT);
    if (syscall(SYS_getsockname, fd, &in, &n) != 0) return fail(from_errno(errno));
    memset(&a, 0, sizeof a);
    a.af = AF_BTH;
    a.addr = my_addr();
    a.port = ntohs(in.sin_port);
    memcpy(name, &a, sizeof a);
    *len = sizeof a;
    return 0;
}

EXPORT int ws_listen(intptr_t s, int backlog)
{
    int fd HELD = fd_of(s);
    if (fd < 0) return SOCKET_ERROR;
    if (syscall(SYS_listen, fd, backlog) != 0) return fail(from_errno(errno));
    return 0;
}

EXPORT intptr_t ws_accept(intptr_t s, void *addr, int *len)
{
    (void)addr; (void)len;
    for (;;)
    {
        int fd HELD = fd_of(s);
        if (fd < 0) return INVALID_SOCKET;
        int c = (int)syscall(SYS_accept4, fd, NULL, NULL, SOCK_CLOEXEC);
        if (c >= 0) return adopt(c);
        if (errno != EINTR) { fail(from_errno(errno)); return INVALID_SOCKET; }
    }
}

/* 포트 0 이면 공중에서 그 라디오의 서비스 기록을 찾는다. */
EXPORT int ws_connect(intptr_t s, const void *name, int len)
{
    sockaddr_bth a;
    struct sockaddr_in in;
    char path[4096], text[64];
    uint32_t port;
    int fd HELD = fd_of(s);
    if (fd < 0 || read_bth(name, len, &a) != 0) return SOCKET_ERROR;
    port = a.port;
    if (port == 0)
    {
        path_of(path, sizeof path, a.addr, "radio");
        if (access(path, F_OK) != 0) return fail(WSAETIMEDOUT);      /* 그런 라디오가 곁에 없다 */
        path_of(path, sizeof path, a.addr, "sdp");
        if (read_file(path, text, sizeof text) != 0) return fail(WSASERVICE_NOT_FOUND);
        port = (uint32_t)strtoul(text, NULL, 10);
    }
    if (port == 0 || port > 65535) return fail(WSAEINVAL);
    loopback(&in, port);
    if (syscall(SYS_connect, fd, &in, sizeof in) == 0) return 0;
    if (errno != EINTR && errno != EINPROGRESS) return fail(from_errno(errno));
    /* 신호로 끊긴 connect 는 뒤에서 이어진다 — 끝날 때까지 기다린다. */
    struct pollfd p = { fd, POLLOUT, 0 };
    while (poll(&p, 1, -1) < 0 && errno == EINTR) { }
    int err = 0;
    socklen_t n = sizeof err;
    getsockopt(fd, SOL_SOCKET, SO_ERROR, &err, &n);
    return err ? fail(from_errno(err)) : 0;
}

EXPORT int ws_send(intptr_t s, const void *buf, int len, int flags)
{
    (void)flags;
    for (;;)
    {
        int fd HELD = fd_of(s);
        if (fd < 0) return SOCKET_ERROR;
        long n = syscall(SYS_sendto, fd, buf, (size_t)len, MSG_NOSIGNAL, NULL, 0);
        if (n >= 0) return (int)n;
        if (errno != EINTR) return fail(from_errno(errno));
    }
}

EXPORT int ws_recv(intptr_t s, void *buf, int len, int flags)
{
    (void)flags;
    for (;;)
    {
        int fd HELD = fd_of(s);
        if (fd < 0) return SOCKET_ERROR;
        long n = syscall(SYS_recvfrom, fd, buf, (size_t)len, 0, NULL, NULL);
        if (n >= 0) return (int)n;
        if (errno != EINTR) return fail(from_errno(errno));
    }
}

/* shutdown 이 다른 스레드의 accept·recv 를 깨운다 (close 만으로는 리눅스에서 깨지 않는다). */
EXPORT int closesocket(intptr_t s)
{
    int fd HELD = fd_of(s);
    if (fd < 0) return SOCKET_ERROR;
    pthread_mutex_lock(&gen_lock);
    int mine = gens[fd] == (uint32_t)((uint64_t)s >> 32);
    if (mine)
    {
        gens[fd] = 0;
        shutdown(fd, SHUT_RDWR);
        doomed[fd] = 1;
    }
    pthread_mutex_unlock(&gen_lock);
    return mine ? 0 : fail(WSAENOTSOCK);
}

/* 유니코드 판만 있다 (ANSI 판 WSASetServiceA 는 없다). */
EXPORT int WSASetServiceW(wsaqueryset *qs, int op, int flags)
{
    char path[4096], text[32], had[32];
    (void)flags;
    if (!qs || qs->dwSize != (int32_t)sizeof *qs) return fail(WSAEFAULT);
    if ((op != 0 && op != 2) || qs->nCsAddrs < 1 || !qs->csa) return fail(WSAEINVAL);    /* REGISTER, DELETE */
    if (qs->csa->socketType != SOCK_STREAM || qs->csa->protocol != BTHPROTO_RFCOMM) return fail(WSAEINVAL);
    sockaddr_bth a;
    if (read_bth(qs->csa->local.addr, qs->csa->local.len, &a) != 0) return SOCKET_ERROR;
    if (a.port == 0 || a.port == BT_PORT_ANY) return fail(WSAEINVAL);
    path_of(path, sizeof path, a.addr ? a.addr : my_addr(), "sdp");     /* 그 주소의 라디오에 */
    snprintf(text, sizeof text, "%u", a.port);
    if (op == 2)                                                      /* 그 채널의 기록만 지운다 */
    {
        if (read_file(path, had, sizeof had) != 0 || strcmp(had, text) != 0) return fail(WSASERVICE_NOT_FOUND);
        unlink(path);
        return 0;
    }
    announce();
    snprintf(text, sizeof text, "%u\n", a.port);
    if (write_file(path, text) != 0) return fail(from_errno(errno));
    return 0;
}

/* ── bthprops.cpl ── */

#define MAGIC_RADIO 0x42545241u   /* 라디오 */
#define MAGIC_FINDR 0x42544652u   /* 라디오 찾기 */
#define MAGIC_FINDD 0x42544644u   /* 기기 찾기 */

typedef struct { uint64_t addr; char name[248 * 3]; } peer;
typedef struct { uint32_t magic; int count, next; peer *peers; } handle;

static handle *new_handle(uint32_t magic)
{
    handle *h = calloc(1, sizeof *h);
    if (h) h->magic = magic;
    return h;
}

static int drop_handle(void *p, uint32_t magic)
{
    handle *h = p;
    if (!h || h->magic != magic) return 0;
    h->magic = 0;
    free(h->peers);
    free(h);
    return 1;
}

static int by_addr(const void *a, const void *b)
{
    uint64_t x = ((const peer *)a)->addr, y = ((const peer *)b)->addr;
    return x < y ? -1 : x > y;
}

EXPORT void *BluetoothFindFirstRadio(radio_params *p, void **radio)
{
    if (radio) *radio = NULL;
    if (!p || !radio || p->dwSize != (int32_t)sizeof *p) { errno = ERROR_REVISION_MISMATCH; return NULL; }
    announce();
    *radio = new_handle(MAGIC_RADIO);
    return new_handle(MAGIC_FINDR);
}

EXPORT int BluetoothFindNextRadio(void *h, void **radio)
{
    (void)h;
    if (radio) *radio = NULL;
    return 0;                                                        /* 라디오는 하나뿐 */
}

EXPORT int BluetoothFindRadioClose(void *h) { return drop_handle(h, MAGIC_FINDR); }

EXPORT uint32_t BluetoothGetRadioInfo(void *radio, radio_info *info)
{
    if (!radio || ((handle *)radio)->magic != MAGIC_RADIO) return ERROR_INVALID_HANDLE;
    if (!info || info->dwSize != (int32_t)sizeof *info) return ERROR_REVISION_MISMATCH;
    memset((char *)info + sizeof info->dwSize, 0, sizeof *info - sizeof info->dwSize);
    info->address = my_addr();
    utf16(my_name(), info->name, 248);
    info->cls = 0x10010C;                                            /* 컴퓨터 · 데스크톱 */
    return 0;
}

EXPORT int BluetoothIsDiscoverable(void *radio) { (void)radio; return 1; }

static void fill_device(const peer *d, device_info *info)
{
    memset((char *)info + sizeof info->dwSize, 0, sizeof *info - sizeof info->dwSize);
    info->Address = d->addr;
    info->cls = 0x10010C;
    info->fRemembered = 1;
    info->fAuthenticated = 1;
    utf16(d->name, info->name, 248);
}

/* 공중의 다른 라디오들 = 페어링된 기기. */
EXPORT void *BluetoothFindFirstDevice(search_params *p, device_info *info)
{
    if (!p || !info || p->dwSize != (int32_t)sizeof *p || info->dwSize != (int32_t)sizeof *info)
    {
        errno = ERROR_REVISION_MISMATCH;
        return NULL;
    }
    announce();
    handle *h = new_handle(MAGIC_FINDD);
    DIR *dir = opendir(air());
    struct dirent *e;
    uint64_t me = my_addr();
    int cap = 0;
    while (h && dir && (e = readdir(dir)) != NULL)
    {
        char path[4096];
        const char *dot = strchr(e->d_name, '.');
        if (!dot || strcmp(dot, ".radio") != 0 || dot - e->d_name != 12) continue;
        char hex[13];
        memcpy(hex, e->d_name, 12);
        hex[12] = 0;
        uint64_t a = parse_addr(hex);
        if (a == 0 || a == me) continue;
        if (h->count == cap)
        {
            cap = cap ? cap * 2 : 8;
            peer *more = realloc(h->peers, cap * sizeof *more);
            if (!more) break;
            h->peers = more;
        }
        peer *d = &h->peers[h->count];
        d->addr = a;
        snprintf(path, sizeof path, "%s/%s", air(), e->d_name);
        if (read_file(path, d->name, sizeof d->name) != 0) continue;
        h->count++;
    }
    if (dir) closedir(dir);
    if (!h || h->count == 0) { drop_handle(h, MAGIC_FINDD); errno = 259; return NULL; }   /* ERROR_NO_MORE_ITEMS */
    qsort(h->peers, h->count, sizeof *h->peers, by_addr);
    fill_device(&h->peers[h->next++], info);
    return h;
}

EXPORT int BluetoothFindNextDevice(void *p, device_info *info)
{
    handle *h = p;
    if (!h || h->magic != MAGIC_FINDD || !info || h->next >= h->count) return 0;
    fill_device(&h->peers[h->next++], info);
    return 1;
}

EXPORT int BluetoothFindDeviceClose(void *h) { return drop_handle(h, MAGIC_FINDD); }

/* ── kernel32.dll ── */

EXPORT intptr_t CloseHandle(void *h) { return drop_handle(h, MAGIC_RADIO); }
