/* Stands in for the WebView2 browser runtime and its loader (WebView2Loader.dll): environment, controller and
   webview COM objects with the vtable slots the program and the Microsoft.Web.WebView2 package call. It records
   URLs and history and raises the navigation, resource and completion callbacks; it draws and fetches nothing. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
typedef int32_t HR;
typedef uint16_t ch;
typedef HR (*Fn)();
#define E_NOTIMPL ((HR)0x80004001)
#define E_NOINTERFACE ((HR)0x80004002)
#define E_POINTER ((HR)0x80004003)
#define E_INVALIDARG ((HR)0x80070057)
typedef struct { void **vt; int refs; void (*drop)(void *); const char *const *iids; } Obj;
typedef struct Ev { struct Ev *next; int kind; int64_t token; Obj *handler; } Ev;
typedef struct Flt { struct Flt *next; ch *uri; int context; } Flt;
typedef struct { Obj o; } Env;
typedef struct { Obj o; int status; ch *reason; } Resp;
typedef struct { Obj o; ch *uri; } Req;
typedef struct { Obj o; Req *req; Resp *resp; int context; } ResArgs;
typedef struct { Obj o; ch *uri; int cancel, ok, error; uint64_t id; } NavArgs;
typedef struct { Obj o; ch **hist; int count, at, suspended, visible; Ev *events; Flt *filters; uint64_t navs; int64_t tokens; } Web;
typedef struct { Obj o; Web *web; int32_t bounds[4]; void *parent; } Ctl;

static const char *const IUNK = "00000000-0000-0000-C000-000000000046";
static const char *const ENV_IIDS[] = {"B96D755E-0319-4E92-A296-23436F46A1FC", 0};
/* The controller answers no derived interface: Mono's cast of the package's object to one throws on the interface's
   _VtblGap placeholder method and leaves the object broken, so the program's next call into it crashes (README). */
static const char *const CTL_IIDS[] = {"4D00C0D1-9434-4EB6-8078-8697A560334F", 0};
static const char *const WEB_IIDS[] = {"76ECEACB-0462-4D94-AC83-423A6793775E", "A0D6DF20-3B92-416D-AA0C-437A9C727857", 0};
static const char *const NAVDONE_IIDS[] = {"30D68B7D-20D9-4752-A9CA-EC8448FBB5C1", 0};
static const char *const NAVSTART_IIDS[] = {"5B495469-E119-438A-9B18-7604F25F2E49", 0};
static const char *const RESARGS_IIDS[] = {"453E667F-12C7-49D4-BE6D-DDBE7956F57A", 0};
static const char *const REQ_IIDS[] = {"97055CD4-512C-4264-8B5F-E3F446CEA6A5", 0};
static const char *const RESP_IIDS[] = {"AAFCC94F-FA27-48FD-97DF-830EF75AAEC9", 0};
enum { NAV_STARTING = 7, NAV_COMPLETED = 15, NEW_WINDOW = 44, FULLSCREEN = 52, RESOURCE = 55 };

static int guid_is(const uint8_t *g, const char *s) { /* compares a binary GUID with its text form */
  static const int at[16] = {0, 2, 4, 6, 9, 11, 14, 16, 19, 21, 24, 26, 28, 30, 32, 34};
  static const int order[16] = {3, 2, 1, 0, 5, 4, 7, 6, 8, 9, 10, 11, 12, 13, 14, 15};
  for (int i = 0; i < 16; i++) {
    char hex[3] = {s[at[i]], s[at[i] + 1], 0};
    if (g[order[i]] != (uint8_t)strtoul(hex, 0, 16)) return 0;
  }
  return 1;
}
static HR notimpl(void) { return E_NOTIMPL; }
static HR ok(void) { return 0; }
static HR qi(Obj *o, const uint8_t *iid, void **out) {
  if (!out) return E_POINTER;
  int hit = guid_is(iid, IUNK);
  for (const char *const *p = o->iids; !hit && *p; p++) hit = guid_is(iid, *p);
  if (!hit) { *out = 0; return E_NOINTERFACE; }
  o->refs++; *out = o; return 0;
}
static uint32_t addref(Obj *o) { return ++o->refs; }
static uint32_t release(Obj *o) {
  int r = --o->refs;
  if (!r) { if (o->drop) o->drop(o); free(o->vt); free(o); }
  return r;
}
#define CALL(obj, slot, ...) ((Fn)((Obj *)(obj))->vt[slot])((obj), ##__VA_ARGS__)
static void *keep(void *o) { if (o) CALL(o, 1); return o; }
static void rel(void *o) { if (o) CALL(o, 2); }
static void *make(size_t size, int slots, const char *const *iids, void (*drop)(void *)) {
  Obj *o = calloc(1, size);
  o->vt = malloc(slots * sizeof(void *));
  for (int i = 0; i < slots; i++) o->vt[i] = (void *)notimpl;
  o->vt[0] = (void *)qi; o->vt[1] = (void *)addref; o->vt[2] = (void *)release;
  o->refs = 1; o->iids = iids; o->drop = drop;
  return o;
}

static size_t len(const ch *s) { size_t n = 0; while (s && s[n]) n++; return n; }
static ch *dup(const ch *s) { size_t n = len(s); ch *d = malloc((n + 1) * 2); memcpy(d, s ? s : (const ch *)u"", n * 2); d[n] = 0; return d; }
static HR give(const ch *s, ch **out) { if (!out) return E_POINTER; *out = dup(s); return 0; }
static HR get_int(int v, int *out) { if (!out) return E_POINTER; *out = v; return 0; }
static int lower(ch c) { return c >= 'A' && c <= 'Z' ? c + 32 : c; }
static int glob(const ch *p, const ch *s) { /* '*' matches any run, letters compare without case */
  if (!*p) return !*s;
  if (*p == '*') return glob(p + 1, s) || (*s && glob(p, s + 1));
  return *s && lower(*p) == lower(*s) && glob(p + 1, s + 1);
}

/* Event args objects */
static void drop_nav(void *p) { free(((NavArgs *)p)->uri); }
static HR nav_uri(NavArgs *a, ch **out) { return give(a->uri, out); }
static HR nav_ok(NavArgs *a, int *out) { return get_int(a->ok, out); }
static HR nav_error(NavArgs *a, int *out) { return get_int(a->error, out); }
static HR nav_zero(NavArgs *a, int *out) { return get_int(0, out); }
static HR nav_cancel(NavArgs *a, int *out) { return get_int(a->cancel, out); }
static HR nav_set_cancel(NavArgs *a, int v) { a->cancel = v; return 0; }
static HR nav_id(NavArgs *a, uint64_t *out) { if (!out) return E_POINTER; *out = a->id; return 0; }
static void drop_req(void *p) { free(((Req *)p)->uri); }
static HR req_uri(Req *r, ch **out) { return give(r->uri, out); }
static HR req_method(Req *r, ch **out) { return give(u"GET", out); }
static void drop_resp(void *p) { free(((Resp *)p)->reason); }
static HR resp_status(Resp *r, int *out) { return get_int(r->status, out); }
static HR resp_reason(Resp *r, ch **out) { return give(r->reason, out); }
static void drop_res(void *p) { ResArgs *a = p; rel(a->req); rel(a->resp); }
static HR res_request(ResArgs *a, Obj **out) { if (!out) return E_POINTER; *out = keep(a->req); return 0; }
static HR res_response(ResArgs *a, Obj **out) { if (!out) return E_POINTER; *out = keep(a->resp); return 0; }
static HR res_set_response(ResArgs *a, Resp *r) { keep(r); rel(a->resp); a->resp = r; return 0; }
static HR res_context(ResArgs *a, int *out) { return get_int(a->context, out); }

static void raise(Web *w, int kind, Obj *args) {
  for (Ev *e = w->events, *next; e; e = next) {
    next = e->next;
    if (e->kind == kind) CALL(e->handler, 3, w, args);
  }
}
/* Asks the resource handlers about one request; answers the status of the response they set, 0 for none. */
static int request(Web *w, const ch *uri, int context) {
  Flt *f = w->filters;
  while (f && !((f->context == 0 || f->context == context) && glob(f->uri, uri))) f = f->next;
  if (!f) return 0;
  Req *r = make(sizeof(Req), 10, REQ_IIDS, drop_req);
  r->uri = dup(uri); r->o.vt[3] = (void *)req_uri; r->o.vt[5] = (void *)req_method;
  ResArgs *a = make(sizeof(ResArgs), 8, RESARGS_IIDS, drop_res);
  a->req = r; a->context = context;
  a->o.vt[3] = (void *)res_request; a->o.vt[4] = (void *)res_response; a->o.vt[5] = (void *)res_set_response; a->o.vt[7] = (void *)res_context;
  raise(w, RESOURCE, &a->o);
  int status = a->resp ? a->resp->status : 0;
  release(&a->o);
  return status;
}
/* Requests for the src attributes of a page given as text: images, scripts, media, frames. */
static void subresources(Web *w, const ch *html) {
  for (const ch *p = html; *p; p++) {
    if (!(lower(p[0]) == 's' && lower(p[1]) == 'r' && lower(p[2]) == 'c' && p[3] == '=')) continue;
    ch quote = p[4];
    const ch *start = p + ((quote == '\'' || quote == '"') ? 5 : 4), *end = start;
    while (*end && (quote == '\'' || quote == '"' ? *end != quote : *end != ' ' && *end != '>')) end++;
    const ch *tag = p;
    while (tag > html && *tag != '<') tag--;
    int context = 16;
    if (lower(tag[1]) == 'i' && lower(tag[2]) == 'm') context = 3;
    else if (lower(tag[1]) == 's' && lower(tag[2]) == 'c') context = 6;
    else if (lower(tag[1]) == 'v' || lower(tag[1]) == 'a' || (lower(tag[1]) == 's' && lower(tag[2]) == 'o')) context = 4;
    else if (lower(tag[1]) == 'i' && lower(tag[2]) == 'f') context = 1;
    ch *uri = malloc((end - start + 1) * 2);
    memcpy(uri, start, (end - start) * 2); uri[end - start] = 0;
    request(w, uri, context);
    free(uri);
    p = end;
  }
}
static NavArgs *nav_args(Web *w, const ch *uri, int starting) {
  NavArgs *a = make(sizeof(NavArgs), 10, starting ? NAVSTART_IIDS : NAVDONE_IIDS, drop_nav);
  a->uri = dup(uri); a->id = w->navs;
  void **v = a->o.vt;
  if (starting) { v[3] = nav_uri; v[4] = nav_zero; v[5] = nav_zero; v[7] = nav_cancel; v[8] = nav_set_cancel; v[9] = nav_id; }
  else { v[3] = nav_ok; v[4] = nav_error; v[5] = nav_id; }
  return a;
}
/* One navigation: NavigationStarting, the document request, the commit into history (entry `to`, or a new entry
   after the current one when `to` is -1) and NavigationCompleted. A 204 answer leaves the current page as it is. */
static HR go(Web *w, const ch *uri, int to, const ch *html) {
  if (!uri) return E_INVALIDARG;
  w->navs++;
  NavArgs *a = nav_args(w, uri, 1), *done = nav_args(w, uri, 0);
  raise(w, NAV_STARTING, &a->o);
  done->ok = !a->cancel && (html || request(w, uri, 1) != 204);
  done->error = done->ok ? 0 : 14;
  release(&a->o);
  if (done->ok && to < 0) {
    for (int i = w->at + 1; i < w->count; i++) free(w->hist[i]);
    w->count = w->at + 2;
    w->hist = realloc(w->hist, w->count * sizeof(ch *));
    w->hist[to = w->at + 1] = dup(uri);
  }
  if (done->ok) w->at = to;
  if (done->ok && html) subresources(w, html);
  raise(w, NAV_COMPLETED, &done->o);
  release(&done->o);
  return 0;
}

/* ICoreWebView2, and ICoreWebView2_3 (slots 68-70) for suspension */
static void drop_web(void *p) {
  Web *w = p;
  for (int i = 0; i < w->count; i++) free(w->hist[i]);
  free(w->hist);
  while (w->events) { Ev *e = w->events; w->events = e->next; rel(e->handler); free(e); }
  while (w->filters) { Flt *f = w->filters; w->filters = f->next; free(f->uri); free(f); }
}
static HR web_source(Web *w, ch **out) { return give(w->count ? w->hist[w->at] : u"about:blank", out); }
static HR web_navigate(Web *w, const ch *uri) { return go(w, uri, -1, 0); }
static HR web_html(Web *w, const ch *html) { return html ? go(w, u"about:blank", -1, html) : E_INVALIDARG; }
static HR add_event(Web *w, int kind, Obj *handler, int64_t *token) {
  if (!handler || !token) return E_POINTER;
  Ev *e = calloc(1, sizeof(Ev));
  e->kind = kind; e->token = *token = ++w->tokens; e->handler = keep(handler);
  Ev **end = &w->events;
  while (*end) end = &(*end)->next;
  *end = e;
  return 0;
}
static HR remove_event(Web *w, int64_t token) {
  for (Ev **p = &w->events; *p; p = &(*p)->next)
    if ((*p)->token == token) { Ev *e = *p; *p = e->next; rel(e->handler); free(e); break; }
  return 0;
}
#define EVENT(name, kind) \
  static HR add_##name(Web *w, Obj *h, int64_t *t) { return add_event(w, kind, h, t); }
EVENT(starting, NAV_STARTING) EVENT(completed, NAV_COMPLETED) EVENT(window, NEW_WINDOW) EVENT(fullscreen, FULLSCREEN) EVENT(resource, RESOURCE)
static HR web_script(Web *w, const ch *script, Obj *handler) {
  if (!script) return E_INVALIDARG;
  if (handler) CALL(handler, 3, 0, u"null");
  return 0;
}
static HR web_reload(Web *w) { return w->count ? go(w, w->hist[w->at], w->at, 0) : 0; }
static HR web_back(Web *w, int *out) { return get_int(w->at > 0, out); }
static HR web_forward(Web *w, int *out) { return get_int(w->at + 1 < w->count, out); }
static HR web_goback(Web *w) { return w->at > 0 ? go(w, w->hist[w->at - 1], w->at - 1, 0) : 0; }
static HR web_goforward(Web *w) { return w->at + 1 < w->count ? go(w, w->hist[w->at + 1], w->at + 1, 0) : 0; }
static HR web_zero(Web *w, int *out) { return get_int(0, out); }
static HR web_filter(Web *w, const ch *uri, int context) {
  if (!uri) return E_INVALIDARG;
  Flt *f = calloc(1, sizeof(Flt));
  f->uri = dup(uri); f->context = context; f->next = w->filters; w->filters = f;
  return 0;
}
static HR web_suspend(Web *w, Obj *handler) {
  if (!handler) return E_POINTER;
  w->suspended = !w->visible;
  CALL(handler, 3, 0, w->suspended);
  return 0;
}
static HR web_resume(Web *w) { w->suspended = 0; return 0; }
static HR web_suspended(Web *w, int *out) { return get_int(w->suspended, out); }

/* ICoreWebView2Controller */
static void drop_ctl(void *p) { rel(((Ctl *)p)->web); }
static HR ctl_visible(Ctl *c, int *out) { return get_int(c->web->visible, out); }
static HR ctl_set_visible(Ctl *c, int v) { c->web->visible = v != 0; if (v) c->web->suspended = 0; return 0; }
static HR ctl_bounds(Ctl *c, int32_t *out) { if (!out) return E_POINTER; memcpy(out, c->bounds, 16); return 0; }
typedef struct { int32_t r[4]; } Rect;
static HR ctl_set_bounds(Ctl *c, Rect r) { memcpy(c->bounds, r.r, 16); return 0; }
static HR ctl_parent(Ctl *c, void **out) { if (!out) return E_POINTER; *out = c->parent; return 0; }
static HR ctl_set_parent(Ctl *c, void *hwnd) { c->parent = hwnd; return 0; }
static HR ctl_close(Ctl *c) { c->web->visible = 0; c->parent = 0; return 0; }
static HR ctl_web(Ctl *c, Obj **out) { if (!out) return E_POINTER; *out = keep(c->web); return 0; }

/* ICoreWebView2Environment */
static HR env_controller(Env *e, void *hwnd, Obj *handler) {
  if (!handler) return E_POINTER;
  Web *w = make(sizeof(Web), 71, WEB_IIDS, drop_web);
  void **v = w->o.vt;
  w->visible = 1; w->at = -1;
  v[4] = web_source; v[5] = web_navigate; v[6] = web_html; v[7] = add_starting; v[8] = remove_event;
  v[15] = add_completed; v[16] = remove_event; v[29] = web_script; v[31] = web_reload;
  v[38] = web_back; v[39] = web_forward; v[40] = web_goback; v[41] = web_goforward;
  v[49] = ok; v[44] = add_window; v[45] = remove_event; v[52] = add_fullscreen; v[53] = remove_event; v[54] = web_zero;
  v[55] = add_resource; v[56] = remove_event; v[57] = web_filter;
  v[68] = web_suspend; v[69] = web_resume; v[70] = web_suspended;
  Ctl *c = make(sizeof(Ctl), 26, CTL_IIDS, drop_ctl);
  c->web = w; c->parent = hwnd; v = c->o.vt;
  v[3] = ctl_visible; v[4] = ctl_set_visible; v[5] = ctl_bounds; v[6] = ctl_set_bounds; v[21] = ctl_parent;
  v[22] = ctl_set_parent; v[23] = ok; v[24] = ctl_close; v[25] = ctl_web;
  CALL(handler, 3, 0, c);
  release(&c->o);
  return 0;
}
static HR env_response(Env *e, Obj *content, int status, const ch *reason, const ch *headers, Obj **out) {
  if (!out) return E_POINTER;
  Resp *r = make(sizeof(Resp), 10, RESP_IIDS, drop_resp);
  r->status = status; r->reason = dup(reason);
  r->o.vt[6] = (void *)resp_status; r->o.vt[8] = (void *)resp_reason;
  *out = &r->o;
  return 0;
}

HR CreateCoreWebView2EnvironmentWithOptions(const ch *browserFolder, const ch *userDataFolder, Obj *options, Obj *handler) {
  if (!handler) return E_POINTER;
  Env *e = make(sizeof(Env), 28, ENV_IIDS, 0);
  e->o.vt[3] = (void *)env_controller; e->o.vt[4] = (void *)env_response;
  CALL(handler, 3, 0, e);
  release(&e->o);
  return 0;
}
