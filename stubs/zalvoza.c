/*
 * zalvoza.c - a plain stand-in for zalvoZa.DLL, the native P2P and VPN component that
 * src/P2P.cs and src/VPN.cs import. It is not the component: sessions of one process meet
 * through an in-process mediator, links are joined in memory, no data goes over a network
 * except the TCP connections of port forwards on this machine, nothing is relayed and no
 * licence is checked. What it does for each job is in ../shared/jobs.md.
 * Built by Directory.Build.targets with gcc -shared -fPIC -pthread.
 */
#include <arpa/inet.h>
#include <errno.h>
#include <net/if.h>
#include <ifaddrs.h>
#include <linux/if_packet.h>
#include <poll.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

#define NAME_LEN 256
#define BLOCK 4096
#define FORWARDS 16

enum { STOPPED, STARTED, SEARCHING, SEARCHDONE, LINKING, CONNECTED, DISCONNECTING, DISCONNECTED };
enum { PROTO_TCP = 1, PROTO_UDP = 2, PROTO_BOTH = 3 };
enum { CONN_NONE, CONN_TCP, CONN_UDP };
enum { TCP_LOCAL, TCP_REMOTE };
enum { E_NONE, E_NOTSTARTED, E_STARTED, E_PROTOCOL, E_NOTCONNECTED, E_NOTFOUND, E_LINKED, E_PASSWORD,
	E_NOPROTOCOL, E_READ, E_WRITE, E_REFUSED, E_INDEX, E_FWDTYPE, E_FWDREFUSED, E_SOCKET, E_ADAPTER };

static const char *states[] = { "Stopped", "Started", "Searching", "SearchDone", "Linking", "Connected",
	"Disconnecting", "Disconnected" };
static const char *errors[] = { "No error", "Not started", "Already started", "Unknown protocol",
	"Not connected", "Peer not found", "Already linked", "Password or encryption differs",
	"No protocol in common", "Cannot read the local file", "Cannot write the remote file",
	"Transfer refused", "No forward with this index", "Forward type not carried by the stand-in",
	"Forward refused by the peer", "Socket error", "No such network adapter" };

/** A COM VARIANT on 64-bit, kept as it was given. */
typedef struct { unsigned char bytes[24]; } variant_t;

/** What P2P and VPN sessions share: mediator list link, state and settings. */
typedef struct head {
	struct head *next;
	int state, protocol, medport;
	char license[NAME_LEN], myname[NAME_LEN], mediator[NAME_LEN], relay[NAME_LEN], adapter[NAME_LEN];
	variant_t tag;
	void (*statechange)(void *, int);
} head_t;

typedef struct stat {
	struct stat *next;
	int chanid;
	int64_t sent, received;
	struct timespec since;
} stat_t;

typedef struct p2p p2p_t;
typedef struct vpn vpn_t;
typedef struct user user_t;

typedef struct forward {
	p2p_t *owner, *listener;
	int index, type, lport, rport, open, fd;
	char laddr[NAME_LEN], raddr[NAME_LEN];
	variant_t tag;
	pthread_t thread;
	user_t *users;
} forward_t;

struct user {
	user_t *next;
	forward_t *forward;
	int chanid, fd, target, closed;
	variant_t tag;
};

struct p2p {
	head_t h;
	int udpport, tcpport, medretrydelay, medretrycount, linkretrydelay, linkretrycount, linkrelaydelay;
	int timeout, encryption, conntype;
	char peername[NAME_LEN], password[NAME_LEN];
	p2p_t *peer;
	vpn_t *vpn;
	stat_t *stats;
	forward_t forwards[FORWARDS];
	void (*upnp)(p2p_t *, const char *, const char *, int, int);
	void (*searchstart)(p2p_t *, int);
	void (*searchdone)(p2p_t *, const char *, const char *, const char *, int);
	void (*linkdone)(p2p_t *, const char *, int, int);
	void (*stopped)(p2p_t *, int);
	void (*text)(p2p_t *, int, const char *);
	void (*data)(p2p_t *, int, const char *, int);
	int (*filesend)(p2p_t *, int, const char *, int64_t);
	int (*filereceive)(p2p_t *, int, const char *, int64_t);
	void (*fileprogress)(p2p_t *, int, int64_t, int64_t);
	void (*filedone)(p2p_t *, int, int);
	int (*forwardopen)(p2p_t *, int, int, const char *, int, const char *, int);
	void (*forwardclose)(p2p_t *, int, int);
	int (*userconnected)(p2p_t *, int, int, user_t *);
	void (*userdisconnected)(p2p_t *, int, int, user_t *, int);
	void (*ping)(p2p_t *);
};

struct vpn {
	head_t h;
	int searching;
	char names[NAME_LEN], password[NAME_LEN];
	int (*connecting)(vpn_t *, p2p_t *, const char *, const char *);
	void (*connected)(vpn_t *, p2p_t *, const char *, int);
	void (*disconnected)(vpn_t *, p2p_t *, int);
};

/* The mediator: every session of the process; one lock guards the lists, never held in an event. */
static head_t *sessions, *vpns;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t users_gone = PTHREAD_COND_INITIALIZER;
static int next_chanid = 1000;

#define LOCK pthread_mutex_lock(&lock)
#define UNLOCK pthread_mutex_unlock(&lock)
#define COPY(field, value) snprintf(field, NAME_LEN, "%s", value)

static void set_state(head_t *h, int state)
{
	LOCK;
	int changed = h->state != state;
	h->state = state;
	UNLOCK;
	if (changed && h->statechange)
		h->statechange(h, state);
}

static void enlist(head_t **list, head_t *h)
{
	LOCK;
	h->next = *list;
	*list = h;
	UNLOCK;
}

static void unlist(head_t **list, head_t *h)
{
	LOCK;
	while (*list != h)
		list = &(*list)->next;
	*list = h->next;
	UNLOCK;
}

static int same_mediator(head_t *a, head_t *b)
{
	return a != b && b->state != STOPPED && a->medport == b->medport && !strcmp(a->mediator, b->mediator);
}

static int start(head_t *h, int protocol)
{
	if (protocol < PROTO_TCP || protocol > PROTO_BOTH)
		return E_PROTOCOL;
	if (h->state != STOPPED)
		return E_STARTED;
	h->protocol = protocol;
	set_state(h, STARTED);
	return E_NONE;
}

static void text_of(const char **table, int count, int index, char *buffer)
{
	strcpy(buffer, index >= 0 && index < count ? table[index] : "Unknown");
}

/* Settings, shared by P2P and VPN where the names are the same. */
#define STR_PROP(T, S, NAME, field) \
	void T##_Get##NAME(S *h, char *buffer) { LOCK; strcpy(buffer, h->field); UNLOCK; } \
	void T##_Set##NAME(S *h, const char *value) { LOCK; COPY(h->field, value); UNLOCK; }
#define INT_PROP(T, S, NAME, field) \
	int T##_Get##NAME(S *h) { return h->field; } \
	void T##_Set##NAME(S *h, int value) { h->field = value; }
#define REGISTER(T, S, NAME, field) \
	void T##_Register##NAME##Event(S *h, void *func) { *(void **)&h->field = func; }
#define COMMON(T) \
	void T##_SetLicenseKey(head_t *h, const char *value) { LOCK; COPY(h->license, value); UNLOCK; } \
	STR_PROP(T, head_t, MyName, myname) \
	STR_PROP(T, head_t, MediatorAddress, mediator) \
	STR_PROP(T, head_t, RelayLicense, relay) \
	INT_PROP(T, head_t, MediatorPort, medport) \
	int T##_GetState(head_t *h) { return h->state; } \
	variant_t T##_GetTag(head_t *h) { return h->tag; } \
	void T##_SetTag(head_t *h, variant_t value) { h->tag = value; } \
	void T##_GetVersion(head_t *h, char *buffer) { strcpy(buffer, "zalvoZa.DLL stand-in (stubs/zalvoza.c) 1.0"); } \
	void T##_StateText(head_t *h, int state, char *buffer) { text_of(states, 8, state, buffer); } \
	void T##_ErrorText(head_t *h, int errorno, char *buffer) \
		{ text_of(errors, sizeof errors / sizeof *errors, errorno, buffer); } \
	REGISTER(T, head_t, StateChange, statechange)

COMMON(P2P)
COMMON(VPN)
STR_PROP(P2P, p2p_t, PeerName, peername)
INT_PROP(P2P, p2p_t, UDPPort, udpport)
INT_PROP(P2P, p2p_t, TCPPort, tcpport)
INT_PROP(P2P, p2p_t, MediatorRetryDelay, medretrydelay)
INT_PROP(P2P, p2p_t, MediatorRetryCount, medretrycount)
INT_PROP(P2P, p2p_t, LinkingRetryDelay, linkretrydelay)
INT_PROP(P2P, p2p_t, LinkingRetryCount, linkretrycount)
INT_PROP(P2P, p2p_t, LinkingRelayDelay, linkrelaydelay)
INT_PROP(P2P, p2p_t, ConnectionTimeout, timeout)
REGISTER(P2P, p2p_t, NewUPNPMapping, upnp)
REGISTER(P2P, p2p_t, SearchStart, searchstart)
REGISTER(P2P, p2p_t, SearchDone, searchdone)
REGISTER(P2P, p2p_t, LinkDone, linkdone)
REGISTER(P2P, p2p_t, Stopped, stopped)
REGISTER(P2P, p2p_t, TextReceived, text)
REGISTER(P2P, p2p_t, DataReceived, data)
REGISTER(P2P, p2p_t, FileSend, filesend)
REGISTER(P2P, p2p_t, FileReceive, filereceive)
REGISTER(P2P, p2p_t, FileProgress, fileprogress)
REGISTER(P2P, p2p_t, FileDone, filedone)
REGISTER(P2P, p2p_t, ForwardOpen, forwardopen)
REGISTER(P2P, p2p_t, ForwardClose, forwardclose)
REGISTER(P2P, p2p_t, UserConnected, userconnected)
REGISTER(P2P, p2p_t, UserDisconnected, userdisconnected)
REGISTER(P2P, p2p_t, Ping, ping)
REGISTER(VPN, vpn_t, PeerConnecting, connecting)
REGISTER(VPN, vpn_t, PeerConnected, connected)
REGISTER(VPN, vpn_t, PeerDisconnected, disconnected)
INT_PROP(P2PForward, forward_t, ForwardType, type)
STR_PROP(P2PForward, forward_t, LocalAddress, laddr)
INT_PROP(P2PForward, forward_t, LocalPort, lport)
STR_PROP(P2PForward, forward_t, RemoteAddress, raddr)
INT_PROP(P2PForward, forward_t, RemotePort, rport)

variant_t P2PForward_GetTag(forward_t *f) { return f->tag; }
void P2PForward_SetTag(forward_t *f, variant_t value) { f->tag = value; }
variant_t P2PForwardUser_GetTag(user_t *u) { return u->tag; }
void P2PForwardUser_SetTag(user_t *u, variant_t value) { u->tag = value; }
int P2PForward_IsOpen(forward_t *f) { return f->open; }
int P2P_GetConnectionType(p2p_t *p) { return p->conntype; }

void P2P_SetPassword(p2p_t *p, int encryption, const char *password)
{
	LOCK;
	p->encryption = encryption;
	COPY(p->password, password);
	UNLOCK;
}

/* #region Sessions */

static p2p_t *p2p_new(vpn_t *vpn)
{
	p2p_t *p = calloc(1, sizeof *p);
	int i;

	p->vpn = vpn;
	for (i = 0; i < FORWARDS; i++) {
		p->forwards[i].owner = p;
		p->forwards[i].index = i;
		strcpy(p->forwards[i].laddr, "127.0.0.1");
		strcpy(p->forwards[i].raddr, "127.0.0.1");
	}
	enlist(&sessions, &p->h);
	return p;
}

p2p_t *P2P_Create(void)
{
	return p2p_new(NULL);
}

/** A started P2P session of the mediator whose MyName is name; the lock is held. */
static p2p_t *find_p2p(p2p_t *p, const char *name)
{
	head_t *h;

	for (h = sessions; h; h = h->next)
		if (same_mediator(&p->h, h) && !((p2p_t *)h)->vpn && !strcmp(h->myname, name))
			return (p2p_t *)h;
	return NULL;
}

/** The port of p's peer that the link uses. */
static int peer_port(p2p_t *p)
{
	return p->conntype == CONN_UDP ? p->peer->udpport : p->peer->tcpport;
}

static void link_done(p2p_t *p)
{
	if (p->linkdone)
		p->linkdone(p, "127.0.0.1", peer_port(p), E_NONE);
}

static void p2p_join(p2p_t *a, p2p_t *b)
{
	LOCK;
	a->peer = b;
	b->peer = a;
	a->conntype = b->conntype = a->h.protocol & b->h.protocol & PROTO_UDP ? CONN_UDP : CONN_TCP;
	UNLOCK;
	set_state(&a->h, CONNECTED);
	set_state(&b->h, CONNECTED);
	link_done(a);
	link_done(b);
}

static void forward_close(forward_t *f);

static void p2p_unlink(p2p_t *p)
{
	p2p_t *q = p->peer;
	int i;

	if (!q)
		return;
	for (i = 0; i < FORWARDS; i++) {
		forward_close(&p->forwards[i]);
		forward_close(&q->forwards[i]);
	}
	set_state(&p->h, DISCONNECTING);
	set_state(&q->h, DISCONNECTING);
	LOCK;
	p->peer = q->peer = NULL;
	p->conntype = q->conntype = CONN_NONE;
	UNLOCK;
	set_state(&p->h, DISCONNECTED);
	set_state(&q->h, DISCONNECTED);
}

int P2P_Start(p2p_t *p, int protocol)
{
	int err = start(&p->h, protocol);

	if (!err && p->upnp)
		p->upnp(p, "127.0.0.1", "127.0.0.1", p->tcpport, p->udpport);
	return err;
}

void P2P_Stop(p2p_t *p)
{
	p2p_unlink(p);
	set_state(&p->h, STOPPED);
	if (p->stopped)
		p->stopped(p, E_NONE);
}

void P2P_Disconnect(p2p_t *p)
{
	p2p_unlink(p);
}

void P2P_Destroy(p2p_t *p)
{
	stat_t *s;

	/* its events are not raised any more: clear the callbacks, which end the struct */
	memset(&p->upnp, 0, sizeof *p - offsetof(p2p_t, upnp));
	p->h.statechange = NULL;
	P2P_Stop(p);
	unlist(&sessions, &p->h);
	while ((s = p->stats)) {
		p->stats = s->next;
		free(s);
	}
	free(p);
}

int P2P_Search(p2p_t *p, const char *customdata)
{
	char xml[4 * NAME_LEN] = "";
	p2p_t *q;

	if (p->h.state == STOPPED)
		return E_NOTSTARTED;
	set_state(&p->h, SEARCHING);
	if (p->searchstart)
		p->searchstart(p, p->h.protocol == PROTO_BOTH ? 2 : 1);
	LOCK;
	if ((q = find_p2p(p, p->peername)))
		snprintf(xml, sizeof xml, "<peer><name>%s</name><address>127.0.0.1</address>"
			"<tcpport>%d</tcpport><udpport>%d</udpport></peer>", q->h.myname, q->tcpport, q->udpport);
	UNLOCK;
	set_state(&p->h, SEARCHDONE);
	if (p->searchdone)
		p->searchdone(p, p->peername, xml, customdata, q ? E_NONE : E_NOTFOUND);
	return E_NONE;
}

int P2P_Link(p2p_t *p, const char *peerXML)
{
	const char *name = strstr(peerXML, "<name>"), *end = name ? strstr(name, "</name>") : NULL;
	char found[NAME_LEN] = "";
	p2p_t *q = NULL;
	int err;

	if (p->h.state == STOPPED)
		return E_NOTSTARTED;
	if (p->peer)
		return E_LINKED;
	if (end && end - name - 6 < NAME_LEN) {
		memcpy(found, name + 6, end - name - 6);
		LOCK;
		q = find_p2p(p, found);
		UNLOCK;
	}
	if (!q)
		return E_NOTFOUND;
	if (q->peer)
		return E_LINKED;
	set_state(&p->h, LINKING);
	err = p->encryption != q->encryption || strcmp(p->password, q->password) ? E_PASSWORD
		: !(p->h.protocol & q->h.protocol) ? E_NOPROTOCOL : E_NONE;
	if (!err)
		p2p_join(p, q);
	else {
		set_state(&p->h, STARTED);
		if (p->linkdone)
			p->linkdone(p, "", 0, err);
	}
	return E_NONE;
}

/* #endregion */

/* #region Traffic */

/** The counts of chanid, or NULL when it has none; the lock is held. */
static stat_t *find_stat(p2p_t *p, int chanid)
{
	stat_t *s;

	for (s = p->stats; s && s->chanid != chanid; s = s->next)
		;
	return s;
}

/** The counts of chanid, made when it has none; the lock is held. */
static stat_t *stat_of(p2p_t *p, int chanid)
{
	stat_t *s = find_stat(p, chanid);

	if (!s) {
		s = calloc(1, sizeof *s);
		s->chanid = chanid;
		clock_gettime(CLOCK_MONOTONIC, &s->since);
		s->next = p->stats;
		p->stats = s;
	}
	return s;
}

/** Counts n bytes sent by p and received by its peer on chanid. */
static void transfer(p2p_t *p, int chanid, int64_t n)
{
	LOCK;
	stat_of(p, chanid)->sent += n;
	stat_of(p->peer, chanid)->received += n;
	UNLOCK;
}

int P2P_Ping(p2p_t *p)
{
	if (!p->peer)
		return E_NOTCONNECTED;
	if (p->peer->ping)
		p->peer->ping(p->peer);
	return E_NONE;
}

int P2P_SendText(p2p_t *p, int chanid, const char *text, int reliable)
{
	if (!p->peer)
		return E_NOTCONNECTED;
	transfer(p, chanid, strlen(text));
	if (p->peer->text)
		p->peer->text(p->peer, chanid, text);
	return E_NONE;
}

int P2P_SendData(p2p_t *p, int chanid, const char *data, int len, int reliable)
{
	if (!p->peer)
		return E_NOTCONNECTED;
	transfer(p, chanid, len);
	if (p->peer->data)
		p->peer->data(p->peer, chanid, data, len);
	return E_NONE;
}

int P2P_TestBandwidth(p2p_t *p, int chanid, int64_t size)
{
	if (!p->peer)
		return E_NOTCONNECTED;
	transfer(p, chanid, size);
	return E_NONE;
}

void P2P_BandwidthReset(p2p_t *p, int chanid)
{
	LOCK;
	stat_t *s = stat_of(p, chanid);
	s->sent = s->received = 0;
	clock_gettime(CLOCK_MONOTONIC, &s->since);
	UNLOCK;
}

float P2P_Bandwidth(p2p_t *p, int chanid)
{
	struct timespec now;
	double seconds;
	float rate = 0;

	LOCK;
	stat_t *s = find_stat(p, chanid);
	clock_gettime(CLOCK_MONOTONIC, &now);
	if (s) {
		seconds = now.tv_sec - s->since.tv_sec + (now.tv_nsec - s->since.tv_nsec) / 1e9;
		rate = (s->sent + s->received) / (seconds > 1e-6 ? seconds : 1e-6);
	}
	UNLOCK;
	return rate;
}

void P2P_PrintStats(p2p_t *p)
{
	stat_t *s;

	LOCK;
	printf("State: %s\n", states[p->h.state]);
	for (s = p->stats; s; s = s->next)
		printf("Channel %d: %lld bytes sent, %lld bytes received\n", s->chanid, (long long)s->sent,
			(long long)s->received);
	fflush(stdout);
	UNLOCK;
}

static void file_done(p2p_t *p, int chanid, int err)
{
	if (p->filedone)
		p->filedone(p, chanid, err);
	if (p->peer->filedone)
		p->peer->filedone(p->peer, chanid, err);
}

int P2P_SendFile(p2p_t *p, int chanid, const char *localfilename, const char *remotefilename, int doresume)
{
	p2p_t *q = p->peer;
	char block[BLOCK];
	FILE *in, *out = NULL;
	int64_t size, position = 0;
	size_t n;
	int err;

	if (!q)
		return E_NOTCONNECTED;
	if (!(in = fopen(localfilename, "rb")))
		return E_READ;
	fseeko(in, 0, SEEK_END);
	size = ftello(in);
	err = (p->filesend && !p->filesend(p, chanid, localfilename, size))
		|| (q->filereceive && !q->filereceive(q, chanid, remotefilename, size)) ? E_REFUSED
		: !(out = fopen(remotefilename, doresume ? "ab" : "wb")) ? E_WRITE : E_NONE;
	if (err) {
		fclose(in);
		file_done(p, chanid, err);
		return E_NONE;
	}
	if (doresume) {
		fseeko(out, 0, SEEK_END);
		position = ftello(out);
	}
	fseeko(in, position, SEEK_SET);
	while ((n = fread(block, 1, BLOCK, in)) > 0 && fwrite(block, 1, n, out) == n) {
		position += n;
		transfer(p, chanid, n);
		if (p->fileprogress)
			p->fileprogress(p, chanid, position, size);
		if (q->fileprogress)
			q->fileprogress(q, chanid, position, size);
	}
	n = ferror(in) || ferror(out);
	fclose(in);
	file_done(p, chanid, fclose(out) || n ? E_WRITE : E_NONE);
	return E_NONE;
}

/* #endregion */

/* #region Adapters */

int P2P_SetVPNadapter(p2p_t *p, const char *value)
{
	if (!if_nametoindex(value))
		return E_ADAPTER;
	LOCK;
	COPY(p->h.adapter, value);
	UNLOCK;
	return E_NONE;
}

/** The first address of family on the peer's adapter, as this machine reports it. */
static void peer_adapter(p2p_t *p, int family, char *buffer)
{
	struct ifaddrs *all, *i;
	unsigned char *mac;

	buffer[0] = 0;
	if (!p->peer || getifaddrs(&all))
		return;
	for (i = all; i; i = i->ifa_next)
		if (i->ifa_addr && i->ifa_addr->sa_family == family && !strcmp(i->ifa_name, p->peer->h.adapter)) {
			if (family == AF_INET)
				inet_ntop(AF_INET, &((struct sockaddr_in *)i->ifa_addr)->sin_addr, buffer, INET_ADDRSTRLEN);
			else {
				mac = ((struct sockaddr_ll *)i->ifa_addr)->sll_addr;
				sprintf(buffer, "%02x:%02x:%02x:%02x:%02x:%02x", mac[0], mac[1], mac[2], mac[3], mac[4], mac[5]);
			}
			break;
		}
	freeifaddrs(all);
}

void P2P_GetPeerAdapterIP(p2p_t *p, char *buffer)
{
	peer_adapter(p, AF_INET, buffer);
}

void P2P_GetPeerAdapterMAC(p2p_t *p, char *buffer)
{
	peer_adapter(p, AF_PACKET, buffer);
}

/* #endregion */

/* #region Forwards */

forward_t *P2P_GetForward(p2p_t *p, int index)
{
	return index >= 0 && index < FORWARDS ? &p->forwards[index] : NULL;
}

/** A TCP socket listening on, or connected to, address and port; -1 when that fails. */
static int tcp_open(const char *address, int port, int listening)
{
	struct sockaddr_in sa = { .sin_family = AF_INET, .sin_port = htons(port) };
	int fd, one = 1;

	if (inet_pton(AF_INET, address, &sa.sin_addr) != 1 || (fd = socket(AF_INET, SOCK_STREAM, 0)) < 0)
		return -1;
	setsockopt(fd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
	if (listening ? !bind(fd, (struct sockaddr *)&sa, sizeof sa) && !listen(fd, 16)
		: !connect(fd, (struct sockaddr *)&sa, sizeof sa))
		return fd;
	close(fd);
	return -1;
}

/** Copies bytes both ways until either end closes. */
static void pipe_both(int a, int b)
{
	struct pollfd fds[2] = { { .fd = a, .events = POLLIN }, { .fd = b, .events = POLLIN } };
	char block[BLOCK];
	ssize_t n, sent, m;
	int i;

	for (;;) {
		if (poll(fds, 2, -1) < 0) {
			if (errno == EINTR)
				continue;
			return;
		}
		for (i = 0; i < 2; i++)
			if (fds[i].revents) {
				if ((n = read(fds[i].fd, block, sizeof block)) <= 0)
					return;
				for (sent = 0; sent < n; sent += m)
					if ((m = send(fds[1 - i].fd, block + sent, n - sent, MSG_NOSIGNAL)) <= 0)
						return;
			}
	}
}

/** Ends a user's connections; the lock is held. */
static void user_stop(user_t *u)
{
	u->closed = 1;
	shutdown(u->fd, SHUT_RDWR);
	if (u->target >= 0)
		shutdown(u->target, SHUT_RDWR);
}

static void *user_thread(void *arg)
{
	user_t *u = arg, **list;
	forward_t *f = u->forward;
	p2p_t *l = f->listener;
	int local = f->type == TCP_LOCAL, target;

	if (!l->userconnected || l->userconnected(l, f->index, u->chanid, u)) {
		target = tcp_open(local ? f->raddr : f->laddr, local ? f->rport : f->lport, 0);
		LOCK;
		if ((u->target = target) >= 0 && u->closed)
			shutdown(target, SHUT_RDWR);
		UNLOCK;
		if (target >= 0)
			pipe_both(u->fd, target);
		if (l->userdisconnected)
			l->userdisconnected(l, f->index, u->chanid, u, target < 0 ? E_SOCKET : E_NONE);
	}
	LOCK;
	for (list = &f->users; *list != u; list = &(*list)->next)
		;
	*list = u->next;
	pthread_cond_broadcast(&users_gone);
	UNLOCK;
	close(u->fd);
	if (u->target >= 0)
		close(u->target);
	free(u);
	return NULL;
}

static void *listen_thread(void *arg)
{
	forward_t *f = arg;
	pthread_t thread;
	user_t *u;
	int fd;

	while ((fd = accept(f->fd, NULL, NULL)) >= 0) {
		u = calloc(1, sizeof *u);
		u->forward = f;
		u->fd = fd;
		u->target = -1;
		LOCK;
		u->chanid = next_chanid++;
		u->next = f->users;
		f->users = u;
		UNLOCK;
		pthread_create(&thread, NULL, user_thread, u);
		pthread_detach(thread);
	}
	return NULL;
}

int P2P_StartForward(p2p_t *p, int index)
{
	forward_t *f = P2P_GetForward(p, index);
	p2p_t *q = p->peer;
	int local;

	if (!f)
		return E_INDEX;
	if (!q)
		return E_NOTCONNECTED;
	if (f->type != TCP_LOCAL && f->type != TCP_REMOTE)
		return E_FWDTYPE;
	if (q->forwardopen && !q->forwardopen(q, index, f->type, f->laddr, f->lport, f->raddr, f->rport))
		return E_FWDREFUSED;
	local = f->type == TCP_LOCAL;
	f->listener = local ? p : q;
	if ((f->fd = tcp_open(local ? f->laddr : f->raddr, local ? f->lport : f->rport, 1)) < 0)
		return E_SOCKET;
	f->open = 1;
	pthread_create(&f->thread, NULL, listen_thread, f);
	return E_NONE;
}

/** Closes the listener and its users, then raises ForwardCloseEvent on both sessions. */
static void forward_close(forward_t *f)
{
	p2p_t *p = f->owner, *q = p->peer;
	user_t *u;

	if (!f->open)
		return;
	shutdown(f->fd, SHUT_RDWR);
	pthread_join(f->thread, NULL);
	close(f->fd);
	LOCK;
	for (u = f->users; u; u = u->next)
		user_stop(u);
	while (f->users)
		pthread_cond_wait(&users_gone, &lock);
	f->open = 0;
	UNLOCK;
	if (p->forwardclose)
		p->forwardclose(p, f->index, E_NONE);
	if (q && q->forwardclose)
		q->forwardclose(q, f->index, E_NONE);
}

int P2P_StopForward(p2p_t *p, int index)
{
	forward_t *f = P2P_GetForward(p, index);

	if (!f)
		return E_INDEX;
	forward_close(f);
	return E_NONE;
}

void P2PForwardUser_Disconnect(user_t *u)
{
	LOCK;
	user_stop(u);
	UNLOCK;
}

void P2PForward_DisconnectUser(forward_t *f, user_t *u)
{
	P2PForwardUser_Disconnect(u);
}

/* #endregion */

/* #region VPN */

vpn_t *VPN_Create(void)
{
	vpn_t *v = calloc(1, sizeof *v);

	enlist(&vpns, &v->h);
	return v;
}

static int listed(const char *list, const char *name)
{
	size_t n = strlen(name);
	const char *s;

	for (s = list; s; s = strchr(s, ',') ? strchr(s, ',') + 1 : NULL) {
		s += strspn(s, " ");
		if (!strncmp(s, name, n) && (s[n] == ',' || !s[n]))
			return 1;
	}
	return 0;
}

/** A P2P session that v made for its meeting with o (with any, when o is NULL); the lock is held. */
static p2p_t *met(vpn_t *v, vpn_t *o)
{
	head_t *h;

	for (h = sessions; h; h = h->next)
		if (((p2p_t *)h)->vpn == v && (!o || (((p2p_t *)h)->peer && ((p2p_t *)h)->peer->vpn == o)))
			return (p2p_t *)h;
	return NULL;
}

/** Connected while v has a peer, else Searching while its search goes on, else Started. */
static void vpn_settle(vpn_t *v)
{
	LOCK;
	int state = met(v, NULL) ? CONNECTED : v->searching ? SEARCHING : STARTED;
	UNLOCK;
	set_state(&v->h, state);
}

static p2p_t *vpn_p2p(vpn_t *v, vpn_t *o)
{
	p2p_t *p = p2p_new(v);

	COPY(p->h.myname, v->h.myname);
	COPY(p->peername, o->h.myname);
	COPY(p->h.mediator, v->h.mediator);
	COPY(p->h.adapter, v->h.adapter);
	p->h.medport = v->h.medport;
	p->h.protocol = v->h.protocol;
	p->h.state = STARTED;
	return p;
}

/** Gives v and o a linked pair of P2P sessions, unless either refuses the peer. */
static int vpn_meet(vpn_t *v, vpn_t *o)
{
	p2p_t *a = vpn_p2p(v, o), *b = vpn_p2p(o, v);

	p2p_join(a, b);
	if ((v->connecting && !v->connecting(v, a, o->h.myname, "127.0.0.1"))
		|| (o->connecting && !o->connecting(o, b, v->h.myname, "127.0.0.1"))) {
		P2P_Destroy(a);
		P2P_Destroy(b);
		return 0;
	}
	if (v->connected)
		v->connected(v, a, "127.0.0.1", peer_port(a));
	if (o->connected)
		o->connected(o, b, "127.0.0.1", peer_port(b));
	vpn_settle(v);
	vpn_settle(o);
	return 1;
}

int VPN_Search(vpn_t *v, const char *peerNames, const char *password, int forever)
{
	char names[NAME_LEN], *name, *rest;
	head_t *h;
	int found = 0;

	if (v->h.state == STOPPED)
		return E_NOTSTARTED;
	LOCK;
	COPY(v->names, peerNames);
	COPY(v->password, password);
	v->searching = 1;
	UNLOCK;
	set_state(&v->h, SEARCHING);
	COPY(names, peerNames);
	for (name = strtok_r(names, ",", &rest); name; name = strtok_r(NULL, ",", &rest)) {
		name += strspn(name, " ");
		LOCK;
		for (h = vpns; h; h = h->next)
			if (same_mediator(&v->h, h) && !strcmp(h->myname, name) && ((vpn_t *)h)->searching
				&& listed(((vpn_t *)h)->names, v->h.myname) && !strcmp(((vpn_t *)h)->password, password)
				&& !met(v, (vpn_t *)h))
				break;
		UNLOCK;
		if (h)
			found += vpn_meet(v, (vpn_t *)h);
	}
	v->searching = forever;
	vpn_settle(v);
	return found || forever ? E_NONE : E_NOTFOUND;
}

int VPN_Start(vpn_t *v, int protocol)
{
	return start(&v->h, protocol);
}

int VPN_Stop(vpn_t *v)
{
	p2p_t *p, *q;
	vpn_t *o;

	for (;;) {
		LOCK;
		p = met(v, NULL);
		UNLOCK;
		if (!p)
			break;
		q = p->peer;
		o = q ? q->vpn : NULL;
		if (v->disconnected)
			v->disconnected(v, p, E_NONE);
		if (o && o->disconnected)
			o->disconnected(o, q, E_NONE);
		P2P_Destroy(p);
		if (q) {
			P2P_Destroy(q);
			vpn_settle(o);
		}
	}
	v->searching = 0;
	set_state(&v->h, STOPPED);
	return E_NONE;
}

void VPN_Destroy(vpn_t *v)
{
	v->h.statechange = NULL;
	v->connecting = NULL;
	v->connected = NULL;
	v->disconnected = NULL;
	VPN_Stop(v);
	unlist(&vpns, &v->h);
	free(v);
}

int VPN_SetAdapter(vpn_t *v, int adapterIndex)
{
	char name[IF_NAMESIZE];

	if (!if_indextoname(adapterIndex, name))
		return E_ADAPTER;
	LOCK;
	COPY(v->h.adapter, name);
	UNLOCK;
	return E_NONE;
}

/* #endregion */
