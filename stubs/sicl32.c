/*
 * Stand-in for sicl32.dll, the SICL I/O library, and for the instrument behind it; built as
 * libsicl32.dll.so, which .NET loads for DllImport("sicl32.dll") on Linux. Not the real library:
 * it answers from the process environment, read at each call:
 *   SICL_STUB_IDN    reply to *IDN?; unset means no instrument, so iopen fails.
 *   SICL_STUB_XXUNT  reply to XXUNT?, answered only between "XXENTER 4143" and "XXENTER".
 */
#include <stdlib.h>
#include <string.h>

#define I_ERR_NOERROR 0
#define I_ERR_BADID 1
#define I_ERR_NOINSTR 2
#define I_ERR_TIMEOUT 15
#define I_TERM_MAXCNT 1
#define I_TERM_CHR 2
#define I_TERM_END 4
#define MAX_SESSIONS 64

struct session {
    int open, timeout, termchr, service;
    char *reply;
    size_t pos, len;
    void (*srq)(void);
};

static struct session sessions[MAX_SESSIONS + 1];
static _Thread_local int lasterr;

static struct session *find(int id)
{
    if (id > 0 && id <= MAX_SESSIONS && sessions[id].open) return &sessions[id];
    lasterr = I_ERR_BADID;
    return NULL;
}

static void set_reply(struct session *s, const char *text)
{
    free(s->reply);
    s->reply = NULL;
    s->pos = s->len = 0;
    if (!text) return;
    s->len = strlen(text) + 1;
    s->reply = malloc(s->len + 1);
    strcpy(s->reply, text);
    strcat(s->reply, "\n");
}

int iopen(const char *addr)
{
    int id;
    (void)addr;
    for (id = 1; getenv("SICL_STUB_IDN") && id <= MAX_SESSIONS; ++id)
        if (!sessions[id].open) {
            memset(&sessions[id], 0, sizeof sessions[id]);
            sessions[id].open = 1;
            sessions[id].termchr = -1;
            return id;
        }
    lasterr = I_ERR_NOINSTR;
    return 0;
}

int iclose(int id)
{
    struct session *s = find(id);
    if (!s) return I_ERR_BADID;
    set_reply(s, NULL);
    s->open = 0;
    return I_ERR_NOERROR;
}

int iwrite(int id, const char *buf, unsigned datalen, int endi, unsigned *actualcnt)
{
    struct session *s = find(id);
    char cmd[256];
    size_t n = datalen < sizeof cmd - 1 ? datalen : sizeof cmd - 1;
    (void)endi;
    if (!s) return I_ERR_BADID;
    memcpy(cmd, buf, n);
    while (n > 0 && (cmd[n - 1] == '\r' || cmd[n - 1] == '\n')) --n;
    cmd[n] = '\0';
    if (!strcmp(cmd, "*IDN?")) set_reply(s, getenv("SICL_STUB_IDN"));
    else if (!strcmp(cmd, "XXENTER 4143")) s->service = 1;
    else if (!strcmp(cmd, "XXENTER")) s->service = 0;
    else if (!strcmp(cmd, "XXUNT?") && s->service) set_reply(s, getenv("SICL_STUB_XXUNT"));
    *actualcnt = datalen;
    return I_ERR_NOERROR;
}

int ifwrite(int id, const char *buf, unsigned datalen, int endi, unsigned *actualcnt)
{
    return iwrite(id, buf, datalen, endi, actualcnt);
}

int iread(int id, char *buf, unsigned bufsize, int *reason, unsigned *actualcnt)
{
    struct session *s = find(id);
    size_t n, i;
    *reason = 0;
    *actualcnt = 0;
    if (!s) return I_ERR_BADID;
    if (s->pos >= s->len) return lasterr = I_ERR_TIMEOUT;
    n = s->len - s->pos;
    *reason = I_TERM_END;
    if (n > bufsize) n = bufsize, *reason = I_TERM_MAXCNT;
    for (i = 0; s->termchr >= 0 && i < n; ++i)
        if ((unsigned char)s->reply[s->pos + i] == s->termchr) n = i + 1, *reason = I_TERM_CHR;
    memcpy(buf, s->reply + s->pos, n);
    s->pos += n;
    *actualcnt = n;
    return I_ERR_NOERROR;
}

int ifread(int id, char *buf, unsigned bufsize, int *reason, unsigned *actualcnt)
{
    return iread(id, buf, bufsize, reason, actualcnt);
}

int ireadstb(int id, unsigned char *stb)
{
    if (!find(id)) return I_ERR_BADID;
    *stb = 16;
    return I_ERR_NOERROR;
}

int iclear(int id)
{
    struct session *s = find(id);
    if (!s) return I_ERR_BADID;
    set_reply(s, NULL);
    return I_ERR_NOERROR;
}

int itimeout(int id, int tval)
{
    struct session *s = find(id);
    if (!s) return I_ERR_BADID;
    s->timeout = tval;
    return I_ERR_NOERROR;
}

int igettimeout(int id, int *tval)
{
    struct session *s = find(id);
    if (!s) return I_ERR_BADID;
    *tval = s->timeout;
    return I_ERR_NOERROR;
}

int itermchr(int id, int tchr)
{
    struct session *s = find(id);
    if (!s) return I_ERR_BADID;
    s->termchr = tchr;
    return I_ERR_NOERROR;
}

int ionsrq(int id, void (*proc)(void))
{
    struct session *s = find(id);
    if (!s) return I_ERR_BADID;
    s->srq = proc;
    return I_ERR_NOERROR;
}

int itrigger(int id)
{
    struct session *s = find(id);
    if (!s) return I_ERR_BADID;
    if (s->srq) s->srq();
    return I_ERR_NOERROR;
}

int isetbuf(int id, int mask, int size)
{
    (void)mask, (void)size;
    return find(id) ? I_ERR_NOERROR : I_ERR_BADID;
}

int ilocal(int id)
{
    return find(id) ? I_ERR_NOERROR : I_ERR_BADID;
}

int iremote(int id)
{
    return find(id) ? I_ERR_NOERROR : I_ERR_BADID;
}

int igeterrno(void)
{
    return lasterr;
}

const char *igeterrstr(int code)
{
    switch (code) {
    case I_ERR_NOERROR: return "No error";
    case I_ERR_BADID: return "Invalid session id";
    case I_ERR_NOINSTR: return "No instrument at this address";
    case I_ERR_TIMEOUT: return "Timeout occurred";
    default: return "Unknown error";
    }
}
