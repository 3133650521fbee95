/* Stand-in for the native library GalveRen, not to be had here: see shared/native-abi.md.
   Made-up values: row * 1e6 + h(code) * 1e3 + h(field), h(s) = sum of byte * position % 1000. */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef const char *str;

typedef struct { int Version, EventType, ErrCode; long long RequestID, EventID; char *Codes, *Fields;
	int DateCount, ValueCount; double *Dates, *Values; } WQEvent;
typedef int (*Fn)(WQEvent *);
typedef struct Req { WQEvent e; Fn fn; struct Req *next; } Req;

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t cv = PTHREAD_COND_INITIALIZER;
static Req *head, *tail;
static long long handler, lastRequest, lastEvent;
static int started;

static void release(Req *r) {
	free(r->e.Codes); free(r->e.Fields); free(r->e.Dates); free(r);
}

static void *work(void *arg) {
	for (;;) {
		pthread_mutex_lock(&mu);
		while (!head) pthread_cond_wait(&cv, &mu);
		Req *r = head;
		head = r->next;
		Fn fn = r->fn ? r->fn : (Fn)handler;
		r->e.EventID = ++lastEvent;
		pthread_mutex_unlock(&mu);
		if (fn) fn(&r->e);
		release(r);
	}
}

static Req *event(int type, str codes, str fields, int dates, int values) {
	Req *r = calloc(1, sizeof *r);
	double *d = calloc(dates + values + 2, sizeof(double));
	r->e = (WQEvent){1, type, 0, 0, 0, strdup(codes), strdup(fields), dates, values, d, d + dates + 1};
	return r;
}

static long long post(Req *r, long long fn) {
	pthread_t t;
	if (!r) return -1;
	pthread_mutex_lock(&mu);
	if (!started++) pthread_create(&t, 0, work, 0);
	r->fn = (Fn)fn;
	if (r->e.EventType == 1) r->e.RequestID = ++lastRequest;
	if (head) tail->next = r; else head = r;
	tail = r;
	long long id = r->e.RequestID;
	pthread_cond_signal(&cv);
	pthread_mutex_unlock(&mu);
	return id;
}

/* Drops the unanswered request id, or all for 0; returns how many. */
static int drop(long long id) {
	int n = 0;
	pthread_mutex_lock(&mu);
	for (Req **p = &head; *p;) {
		Req *r = *p;
		if (r->e.RequestID && (!id || r->e.RequestID == id)) { *p = r->next; release(r); n++; }
		else { tail = r; p = &r->next; }
	}
	pthread_mutex_unlock(&mu);
	return n;
}

/* "yyyy-MM-dd" or "yyyyMMdd", then " HH:mm:ss" or not, into seconds since 1970. */
static int when(str s, long long *out) {
	int y, m, d, H = 0, M = 0, S = 0, n = 0, k = 0;
	if (sscanf(s, "%4d-%2d-%2d%n", &y, &m, &d, &n) < 3 && sscanf(s, "%4d%2d%2d%n", &y, &m, &d, &n) < 3) return -1;
	if (s[n] && (sscanf(s + n, " %2d:%2d:%2d%n", &H, &M, &S, &k) < 3 || s[n + k])) return -1;
	struct tm t = {S, M, H, d, m - 1, y - 1900};
	*out = timegm(&t);
	return t.tm_sec != S || t.tm_min != M || t.tm_hour != H || t.tm_mday != d || t.tm_mon != m - 1 ? -1 : 0;
}

static double ole(long long t) { return t / 86400.0 + 25569; }
static int trading(long long t) { return (t / 86400 + 4) % 7 % 6 != 0; }
static int count(str s) { int n = *s != 0; for (; *s; s++) n += *s == ','; return n; }
static str item(str s, int k) { for (; k; s++) k -= *s == ','; return s; }
static int h(str s) {
	int v = 0;
	for (int i = 1; *s && *s != ','; s++, i++) v = (v + i * (unsigned char)*s) % 1000;
	return v;
}

static int rows(long long b, long long e, int step, double *out) {
	int n = 0;
	for (long long t = step == 86400 ? b - b % 86400 : b; t <= e; t += step)
		if (step < 86400 || trading(t)) { if (out) out[n] = ole(t); n++; }
	return n;
}

/* A row each step seconds from begin to end (a day: each trading day), each with a value for each
   code (none for codes 0) and field; 0 when refused. */
static Req *series(str codes, str fields, str begin, str end, int step) {
	long long b, e;
	if ((codes && !*codes) || when(begin, &b) || when(end, &e) || e < b) return 0;
	int nd = rows(b, e, step, 0), nc = codes ? count(codes) : 0, nf = count(fields);
	Req *r = event(1, codes ? codes : "", fields, nd, nd * nc * nf);
	rows(b, e, step, r->e.Dates);
	for (int i = 0; i < nd; i++) for (int c = 0; c < nc; c++) for (int f = 0; f < nf; f++)
		r->e.Values[(i * nc + c) * nf + f] = i * 1e6 + h(item(codes, c)) * 1e3 + h(item(fields, f));
	return r;
}

int SetEventHandler(long long fn) { pthread_mutex_lock(&mu); handler = fn; pthread_mutex_unlock(&mu); return 0; }
int CancelRequest(long long id) { return id && drop(id) ? 0 : -2; }
int CancelAllRequest(void) { drop(0); return 0; }
int WDataAuthQuit(void) { drop(0); post(event(2, "", "", 0, 0), 0); return 0; }

const char *WErr(int err, int lang) {
	static const char *text[][2] = {{"成功", "success"}, {"无效参数", "invalid argument"},
		{"没有该请求", "no such request"}, {"未知错误", "unknown error"}};
	return text[err <= 0 && err >= -2 ? -err : 3][lang != 0];
}

long long WSD(str codes, str fields, str begin, str end, str options, long long fn) {
	return post(series(codes, fields, begin, end, 86400), fn);
}
long long WST(str codes, str fields, str begin, str end, str options, long long fn) {
	return post(series(codes, fields, begin, end, 1), fn);
}
long long WSI(str codes, str fields, str begin, str end, str options, long long fn) {
	return post(series(codes, fields, begin, end, 60), fn);
}
long long EDB(str codes, str begin, str end, str options, long long fn) {
	return post(series(codes, "CLOSE", begin, end, 86400), fn);
}
long long TDays(str begin, str end, str options, long long fn) {
	return post(series(0, "", begin, end, 86400), fn);
}
long long BktStart(str strategy, str begin, str end, str options, long long fn) {
	return post(series(strategy, "", begin, end, 86400), fn);
}
long long BktQuery(str queryCode, str time, str options, long long fn) {
	return post(series(0, queryCode, time, time, 1), fn);
}
long long TDaysCount(str begin, str end, str options, long long fn) {
	Req *r = series(0, "", begin, end, 86400);
	if (r) r->e.ValueCount = 1, r->e.Values[0] = r->e.DateCount, r->e.DateCount = 0;
	return post(r, fn);
}
long long TDaysOffset(str begin, int offset, str options, long long fn) {
	long long t;
	int step = offset > 0 ? 1 : -1;
	if (when(begin, &t)) return -1;
	for (t -= t % 86400; offset; offset -= trading(t) * step) t += step * 86400;
	Req *r = event(1, "", "", 1, 0);
	r->e.Dates[0] = ole(t);
	return post(r, fn);
}
long long WUPF(str portfolio, str tradeDate, str codes, str quantities, str costPrices, str options, long long fn) {
	int n = count(codes);
	Req *r = count(quantities) == n && count(costPrices) == n ? series(codes, "Quantity,CostPrice", tradeDate, tradeDate, 1) : 0;
	for (int c = 0; r && c < n; c++)
		r->e.Values[2 * c] = atof(item(quantities, c)), r->e.Values[2 * c + 1] = atof(item(costPrices, c));
	return post(r, fn);
}
long long BktOrder(str time, str code, str side, str volume, str options, long long fn) {
	int sell = !strcmp(side, "Sell");
	Req *r = sell || !strcmp(side, "Buy") ? series(code, side, time, time, 1) : 0;
	if (r) r->e.Values[0] = sell ? -atof(volume) : atof(volume);
	return post(r, fn);
}
