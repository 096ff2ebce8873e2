/* Stand-in for the native ElnoNo matchmaking client library, which can't be had here.
 * It exports every entry point that NativeAPI.cs imports and sends each call as one text line to the stand-in
 * server (stubs/ElnoNoServer) named by ELNONO_SERVER (host:port, default 127.0.0.1:7777). A thread queues the
 * server's event lines; ElnoNo_RunCallback hands them, in order and on the caller's thread, to the callbacks of
 * ElnoNo_RegisterCallback, as the structs that NativeCallback.cs declares.
 * Protocol: one line per call (its ElnoNoFunctionType number, then its arguments) and per event (its name, function
 * type, result, message, then its fields); fields separated by spaces, each percent-encoded UTF-8, an array as its
 * count followed by its fields. */
#define _GNU_SOURCE
#include <ctype.h>
#include <netdb.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <uchar.h>
#include <unistd.h>

/* The numbers of ElnoNoFunctionType, ElnoNoResult, ElnoNoConnectionState and ElnoNoDisconnectCode. */
enum { FT_Connect, FT_Disconnect, FT_CreateLobby, FT_JoinLobby, FT_JoinRandomLobby, FT_LeaveLobby, FT_DestroyLobby,
	FT_RequestLobbyList, FT_GetMyLobbyList, FT_SendLobbyMsg, FT_SendLobbyBinarydata, FT_StartGame, FT_EndGame,
	FT_SetLobbyData, FT_GetLobbyData, FT_SetLobbyUserdata, FT_GetLobbyUserList, FT_SetLobbyOwner,
	FT_SendLobbyInvitation, FT_SendRejectLobbyInvitation, FT_KickUser, FT_BanUser, FT_UnBanUser,
	FT_GetLobbyBanUserList, FT_GetMyFriendList };
enum { Success, NotConnected };
enum { Disconnected, Connecting, Connected };
enum { UserRequest, ConnectionLost };

#pragma pack(push, 4)
typedef struct { int functionType, result; const char *message; int externalError; } Error_t;
typedef struct { const char16_t *key, *value; } Metadata_t;
#pragma pack(pop)

/* The events in the order of NativeCallback's fields, each with the layout of its struct (#pragma pack(4)):
 * s UTF-16 string, u uint64, l int64, i int32, b 1-byte bool, d bytes (pointer, int length),
 * [..] array of structs laid out as .. (pointer, int count). */
static const struct { const char *name, *layout; } events[] = {
	{"Connect", ""}, {"Disconnect", "i"}, {"CreateLobby", "s"}, {"DestroyLobby", "s"},
	{"JoinLobby", "ssib[ss]"}, {"UserJoin", "susi[ss]"}, {"UpdateLobbyUser", "susi[ss]"}, {"UpdateLobbyData", "s[ss]"},
	{"LeaveLobby", "s"}, {"UserLeave", "sus"}, {"SendLobbyMessage", "susss"}, {"RecvLobbyMessage", "susss"},
	{"SendLobbyBinarydata", "susds"}, {"RecvLobbyBinarydata", "susds"}, {"SendLobbyInvitation", "ssuss"},
	{"RecvLobbyInvitation", "ssuss"}, {"SendRejectLobbyInvitation", "sus"}, {"RecvRejectLobbyInvitation", "sus"},
	{"RequestLobbyList", "li[siilsb[ss]]"}, {"GetLobbyUserList", "s[usi[ss]]"}, {"GetBanUserList", "s[usi[ss]]"},
	{"GetMyLobbyList", "[s]"}, {"KickUser", "sus"}, {"BanUser", "sus"}, {"UnBanUser", "sus"}, {"SetLobbyOwner", "sus"},
	{"SetLobbyData", "sss"}, {"GetLobbyData", "s[ss]"}, {"SetLobbyUserdata", "sss"}, {"StartGame", "ssi"},
	{"EndGame", "ssi"}, {"GetMyFriendList", "[ussi]"}, {"UserStatusChanged", "usi"},
};
#define EVENTS (sizeof events / sizeof events[0])

typedef struct { char *s; size_t n, cap; } Buf;
typedef struct { void **p; size_t n, cap; } Allocs;

static void *callbacks[EVENTS];
static int log_level, state = Disconnected, sock = -1;
static uint64_t uid;
static bool reading, closing;
static pthread_t reader;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char **queue;
static size_t queued, queue_cap;
static Buf filters;
static int filter_count;

static void add(Buf *b, const char *p, size_t n)
{
	if (b->n + n + 1 > b->cap)
		b->s = realloc(b->s, b->cap = (b->n + n + 1) * 2);
	memcpy(b->s + b->n, p, n);
	b->s[b->n += n] = 0;
}

/* Adds a space, then the bytes percent-encoded. */
static void add_field(Buf *b, const char *p, size_t n)
{
	char hex[4];
	add(b, " ", 1);
	for (size_t i = 0; i < n; i++) {
		unsigned char c = p[i];
		if (isalnum(c) || (c && strchr("-._~", c)))
			add(b, (char *)&c, 1);
		else
			add(b, hex, snprintf(hex, sizeof hex, "%%%02X", c));
	}
}

static void add_number(Buf *b, long long v)
{
	char text[24];
	add_field(b, text, snprintf(text, sizeof text, "%lld", v));
}

/* Adds an LPWStr (UTF-16) as UTF-8. */
static void add_text(Buf *b, const char16_t *s)
{
	static const unsigned char lead[] = {0, 0, 0xC0, 0xE0, 0xF0};
	Buf out = {0};
	for (size_t i = 0; s && s[i]; i++) {
		uint32_t c = s[i];
		if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
		char u[4];
		int n = c < 0x80 ? 1 : c < 0x800 ? 2 : c < 0x10000 ? 3 : 4;
		for (int k = n - 1; k > 0; k--, c >>= 6)
			u[k] = 0x80 | (c & 63);
		u[0] = lead[n] | c;
		add(&out, u, n);
	}
	add_field(b, out.s, out.n);
	free(out.s);
}

/* UTF-8 bytes to a new NUL-terminated UTF-16 string. */
static char16_t *utf16(const unsigned char *s, size_t n)
{
	char16_t *out = malloc((n + 1) * sizeof *out), *o = out;
	for (size_t i = 0; i < n;) {
		uint32_t c = s[i++];
		int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		if (more)
			c &= 0x3F >> more;
		while (more-- > 0 && i < n)
			c = c << 6 | (s[i++] & 63);
		if (c >= 0x10000) {
			*o++ = 0xD800 | (c - 0x10000) >> 10;
			*o++ = 0xDC00 | (c & 0x3FF);
		} else
			*o++ = c;
	}
	*o = 0;
	return out;
}

/* Takes the next field of *line, decodes it in place and NUL-terminates it; returns its length (0 past the end). */
static size_t field(char **line, char **text)
{
	char *p = *line, *o = p;
	*text = p;
	for (; *p && *p != ' '; p++) {
		if (*p == '%' && isxdigit((unsigned char)p[1]) && isxdigit((unsigned char)p[2])) {
			char hex[3] = {p[1], p[2], 0};
			*o++ = strtol(hex, NULL, 16);
			p += 2;
		} else
			*o++ = *p;
	}
	*line = *p ? p + 1 : p;
	*o = 0;
	return o - *text;
}

static void *keep(Allocs *a, void *p)
{
	if (a->n == a->cap)
		a->p = realloc(a->p, (a->cap = a->cap * 2 + 8) * sizeof *a->p);
	return a->p[a->n++] = p;
}

/* Lays out the struct of layout f (to its ']' or end) at out, reading its fields from *line; with out NULL it only
 * measures. Returns the struct's size; *end gets where f stopped. */
static size_t lay(const char *f, const char **end, char *out, char **line, Allocs *a)
{
	size_t off = 0;
	for (; *f && *f != ']'; f++) {
		char *text = "";
		size_t len = 0;
		if (*f != 'b')
			off = (off + 3) & ~(size_t)3;
		if (out)
			len = field(line, &text);
		switch (*f) {
		case 's': {
			void *s = out ? keep(a, utf16((unsigned char *)text, len)) : NULL;
			if (out) memcpy(out + off, &s, sizeof s);
			off += sizeof s;
			break;
		}
		case 'u': case 'l': {
			int64_t v = *f == 'u' ? (int64_t)strtoull(text, NULL, 10) : strtoll(text, NULL, 10);
			if (out) memcpy(out + off, &v, sizeof v);
			off += sizeof v;
			break;
		}
		case 'i': {
			int32_t v = atoi(text);
			if (out) memcpy(out + off, &v, sizeof v);
			off += sizeof v;
			break;
		}
		case 'b':
			if (out) out[off] = text[0] == '1';
			off += 1;
			break;
		case 'd': case '[': {
			bool bytes = *f == 'd';
			const char *inner = f + 1, *skip;
			size_t size = bytes ? 1 : lay(inner, &f, NULL, NULL, NULL);
			int32_t count = bytes ? (int32_t)len : atoi(text);
			char *items = NULL;
			if (out) {
				items = keep(a, calloc(count + 1, size));
				if (bytes)
					memcpy(items, text, len);
				for (int32_t i = 0; !bytes && i < count; i++)
					lay(inner, &skip, items + i * size, line, a);
				memcpy(out + off, &items, sizeof items);
				memcpy(out + off + sizeof items, &count, sizeof count);
			}
			off += sizeof items + sizeof count;
			break;
		}
		}
	}
	*end = f;
	return (off + 3) & ~(size_t)3;
}

typedef struct { uint32_t w[2]; } B2;
typedef struct { uint32_t w[3]; } B3;
typedef struct { uint32_t w[5]; } B5;
typedef struct { uint32_t w[6]; } B6;
typedef struct { uint32_t w[9]; } B9;
typedef struct { uint32_t w[10]; } B10;
typedef struct { uint32_t w[11]; } B11;
#define CALL(N) case 4 * N: ((void (*)(Error_t, B##N))cb)(err, *(B##N *)buf); break;

/* Hands one event line to its callback: the struct passes by value, as a block of its size. */
static void dispatch(char *line)
{
	char *name, *text;
	uint32_t buf[16];
	Allocs a = {0};
	const char *end;
	size_t i = 0;
	field(&line, &name);
	while (i < EVENTS && strcmp(name, events[i].name))
		i++;
	if (i == EVENTS || !callbacks[i])
		return;
	Error_t err = {0};
	field(&line, &text);
	err.functionType = atoi(text);
	field(&line, &text);
	err.result = atoi(text);
	field(&line, &text);
	err.message = text;
	void *cb = callbacks[i];
	switch (lay(events[i].layout, &end, (char *)buf, &line, &a)) {
	case 0: ((void (*)(Error_t))cb)(err); break;
	case 4: ((void (*)(Error_t, int))cb)(err, (int)buf[0]); break;
	CALL(2) CALL(3) CALL(5) CALL(6) CALL(9) CALL(10) CALL(11)
	}
	for (i = 0; i < a.n; i++)
		free(a.p[i]);
	free(a.p);
}

static void push(const char *format, ...)
{
	char *line;
	va_list ap;
	va_start(ap, format);
	if (vasprintf(&line, format, ap) < 0)
		line = NULL;
	va_end(ap);
	pthread_mutex_lock(&lock);
	if (queued == queue_cap)
		queue = realloc(queue, (queue_cap = queue_cap * 2 + 16) * sizeof *queue);
	if (line)
		queue[queued++] = line;
	pthread_mutex_unlock(&lock);
}

/* Reads the server's event lines into the queue; the Connect and Disconnect answers set the connection state. */
static void *read_events(void *unused)
{
	FILE *in = fdopen(dup(sock), "r");
	char *line = NULL;
	size_t cap = 0;
	bool said_bye = false;
	int result;
	unsigned long long id;
	while (getline(&line, &cap, in) > 0) {
		line[strcspn(line, "\r\n")] = 0;
		pthread_mutex_lock(&lock);
		if (sscanf(line, "Connect %*d %d %*s %llu", &result, &id) == 2 && result == Success)
			state = Connected, uid = id;
		if (!strncmp(line, "Disconnect ", 11))
			state = Disconnected, uid = 0, said_bye = true;
		pthread_mutex_unlock(&lock);
		push("%s", line);
	}
	free(line);
	fclose(in);
	pthread_mutex_lock(&lock);
	state = Disconnected, uid = 0;
	pthread_mutex_unlock(&lock);
	if (!said_bye && !closing)
		push("Disconnect %d %d connection%%20lost %d", FT_Disconnect, NotConnected, ConnectionLost);
	return unused;
}

static void close_connection(void)
{
	if (!reading)
		return;
	closing = true;
	shutdown(sock, SHUT_RDWR);
	pthread_join(reader, NULL);
	close(sock);
	sock = -1;
	reading = false;
}

/* Sends a call to the server, its arguments laid out as args says (s LPWStr, i int, l int64, u uint64,
 * m Metadata_t array and count, d bytes and length, f the kept filters); not connected, it answers event itself. */
static void call(int ft, const char *event, const char *args, ...)
{
	Buf b = {0};
	char head[16];
	va_list ap;
	va_start(ap, args);
	add(&b, head, snprintf(head, sizeof head, "%d", ft));
	for (; *args; args++) {
		switch (*args) {
		case 's': add_text(&b, va_arg(ap, const char16_t *)); break;
		case 'i': add_number(&b, va_arg(ap, int)); break;
		case 'l': add_number(&b, va_arg(ap, int64_t)); break;
		case 'u': add_number(&b, (long long)va_arg(ap, uint64_t)); break;
		case 'm': {
			const Metadata_t *m = va_arg(ap, const Metadata_t *);
			int n = va_arg(ap, int);
			add_number(&b, n);
			for (int i = 0; i < n; i++)
				add_text(&b, m[i].key), add_text(&b, m[i].value);
			break;
		}
		case 'd': {
			const char *data = va_arg(ap, const char *);
			add_field(&b, data, va_arg(ap, int));
			break;
		}
		case 'f':
			add_number(&b, filter_count);
			add(&b, filters.s ? filters.s : "", filters.n);
			free(filters.s);
			filters = (Buf){0};
			filter_count = 0;
			break;
		}
	}
	va_end(ap);
	add(&b, "\n", 1);
	if (state == Disconnected)
		push("%s %d %d not%%20connected", event, ft, NotConnected);
	for (size_t sent = 0; state != Disconnected && sent < b.n;) {
		ssize_t n = send(sock, b.s + sent, b.n - sent, MSG_NOSIGNAL);
		if (n <= 0)
			break;
		sent += n;
	}
	free(b.s);
}

void ElnoNo_RegisterCallback(void *const *native_callback)
{
	memcpy(callbacks, native_callback, sizeof callbacks);
}

int ElnoNo_Init(int level)
{
	log_level = level;
	return 1;
}

void ElnoNo_UnInit(void)
{
	close_connection();
	state = Disconnected, uid = 0;
	pthread_mutex_lock(&lock);
	for (size_t i = 0; i < queued; i++)
		free(queue[i]);
	queued = 0;
	pthread_mutex_unlock(&lock);
	memset(callbacks, 0, sizeof callbacks);
}

void ElnoNo_Connect(const char16_t *nickname)
{
	const char *server = getenv("ELNONO_SERVER");
	char host[256];
	struct addrinfo hints = {.ai_socktype = SOCK_STREAM}, *addr = NULL;
	close_connection();
	snprintf(host, sizeof host, "%s", server && *server ? server : "127.0.0.1:7777");
	char *port = strrchr(host, ':');
	if (port)
		*port++ = 0;
	if (getaddrinfo(host, port ? port : "7777", &hints, &addr) == 0)
		sock = socket(addr->ai_family, SOCK_STREAM, 0);
	if (sock < 0 || connect(sock, addr->ai_addr, addr->ai_addrlen)) {
		if (sock >= 0)
			close(sock);
		sock = -1;
		push("Connect %d %d cannot%%20reach%%20the%%20server", FT_Connect, NotConnected);
	} else {
		state = Connecting;
		closing = false;
		reading = pthread_create(&reader, NULL, read_events, NULL) == 0;
		call(FT_Connect, "Connect", "s", nickname);
	}
	if (addr)
		freeaddrinfo(addr);
}

void ElnoNo_Disconnect(void) { call(FT_Disconnect, "Disconnect", ""); }

void ElnoNo_RunCallback(void)
{
	pthread_mutex_lock(&lock);
	char **lines = queue;
	size_t n = queued;
	queue = NULL, queued = queue_cap = 0;
	pthread_mutex_unlock(&lock);
	for (size_t i = 0; i < n; i++) {
		dispatch(lines[i]);
		free(lines[i]);
	}
	free(lines);
}

int ElnoNo_GetConnectionState(void) { return state; }
uint64_t ElnoNo_GetUID(void) { return uid; }
int ElnoNo_GetLogLevel(void) { return log_level; }

void ElnoNo_JoinRandomLobby(const Metadata_t *meta, int count, int maxUser)
{
	call(FT_JoinRandomLobby, "JoinLobby", "mi", meta, count, maxUser);
}
void ElnoNo_LeaveLobby(const char16_t *lobby) { call(FT_LeaveLobby, "LeaveLobby", "s", lobby); }
void ElnoNo_SendLobbyBinarydata(const char16_t *lobby, const char *data, int length, const char16_t *meta)
{
	call(FT_SendLobbyBinarydata, "SendLobbyBinarydata", "sds", lobby, data, length, meta);
}
void ElnoNo_SendLobbyMsg(const char16_t *lobby, const char16_t *message, const char16_t *meta)
{
	call(FT_SendLobbyMsg, "SendLobbyMessage", "sss", lobby, message, meta);
}
void ElnoNo_StartGame(const char16_t *lobby, const char16_t *serverIP, int serverPort)
{
	call(FT_StartGame, "StartGame", "ssi", lobby, serverIP, serverPort);
}
void ElnoNo_EndGame(const char16_t *lobby, const char16_t *serverIP, int serverPort)
{
	call(FT_EndGame, "EndGame", "ssi", lobby, serverIP, serverPort);
}
void ElnoNo_RequestLobbyList(int64_t pageOffset, int pageCount)
{
	call(FT_RequestLobbyList, "RequestLobbyList", "lif", pageOffset, pageCount);
}
void ElnoNo_AddRequestLobbyListFilter(const char16_t *key, const char16_t *value, int comparison)
{
	add_text(&filters, key);
	add_text(&filters, value);
	add_number(&filters, comparison);
	filter_count++;
}
void ElnoNo_GetMyLobbyList(void) { call(FT_GetMyLobbyList, "GetMyLobbyList", ""); }
void ElnoNo_CreateLobby(const char16_t *title, const char16_t *password, int maxUser)
{
	call(FT_CreateLobby, "CreateLobby", "ssi", title, password, maxUser);
}
void ElnoNo_JoinLobby(const char16_t *lobby, const char16_t *password)
{
	call(FT_JoinLobby, "JoinLobby", "ss", lobby, password);
}
void ElnoNo_DestroyLobby(const char16_t *lobby) { call(FT_DestroyLobby, "DestroyLobby", "s", lobby); }
void ElnoNo_SetLobbyOwner(const char16_t *lobby, uint64_t user) { call(FT_SetLobbyOwner, "SetLobbyOwner", "su", lobby, user); }
void ElnoNo_SendLobbyInvitation(const char16_t *lobby, uint64_t user, const char16_t *message)
{
	call(FT_SendLobbyInvitation, "SendLobbyInvitation", "sus", lobby, user, message);
}
void ElnoNo_SendRejectLobbyInvitation(const char16_t *lobby, uint64_t user)
{
	call(FT_SendRejectLobbyInvitation, "SendRejectLobbyInvitation", "su", lobby, user);
}
void ElnoNo_KickUser(const char16_t *lobby, uint64_t user) { call(FT_KickUser, "KickUser", "su", lobby, user); }
void ElnoNo_BanUser(const char16_t *lobby, uint64_t user) { call(FT_BanUser, "BanUser", "su", lobby, user); }
void ElnoNo_UnBanUser(const char16_t *lobby, uint64_t user) { call(FT_UnBanUser, "UnBanUser", "su", lobby, user); }
void ElnoNo_SetLobbyData(const char16_t *lobby, const char16_t *key, const char16_t *value)
{
	call(FT_SetLobbyData, "SetLobbyData", "sss", lobby, key, value);
}
void ElnoNo_GetLobbyData(const char16_t *lobby) { call(FT_GetLobbyData, "GetLobbyData", "s", lobby); }
void ElnoNo_SetLobbyUserdata(const char16_t *lobby, const char16_t *key, const char16_t *value)
{
	call(FT_SetLobbyUserdata, "SetLobbyUserdata", "sss", lobby, key, value);
}
void ElnoNo_GetLobbyUserList(const char16_t *lobby) { call(FT_GetLobbyUserList, "GetLobbyUserList", "s", lobby); }
void ElnoNo_GetLobbyBanUserList(const char16_t *lobby) { call(FT_GetLobbyBanUserList, "GetBanUserList", "s", lobby); }
void ElnoNo_GetMyFriendList(void) { call(FT_GetMyFriendList, "GetMyFriendList", ""); }
