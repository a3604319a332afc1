/*
 * Stand-in for the native camera SDK "bgapi2_genicam.dll" and the cameras behind it.
 *
 * This is NOT the SDK. It is a plain replacement, written from the C# callers in src/, that lets the
 * library run on Linux without the SDK or any camera: producers are "*.cti" text files listing one
 * camera per line ("serial [model]"), the cameras have a small fixed set of features and produce a
 * computed test pattern, and the image processor converts between Mono8, RGB8 and BGR8.
 * Its behaviour is described in ../shared/STANDIN.md; the README names it.
 *
 * Every handle is an object pointer checked against the set of live objects; objects are never
 * freed, so a stale handle can always be checked safely. One global mutex guards all state.
 */
#include <cstdarg>
#include <cstdint>
#include <cstdio>
#include <cstdlib>
#include <cstring>
#include <ctime>
#include <algorithm>
#include <chrono>
#include <condition_variable>
#include <deque>
#include <fstream>
#include <functional>
#include <map>
#include <mutex>
#include <set>
#include <sstream>
#include <string>
#include <thread>
#include <unordered_set>
#include <vector>
#include <dirent.h>
#include <limits.h>
#include <sys/stat.h>

#define EXPORT extern "C" __attribute__((visibility("default")))
typedef int BOOL4;   /* C# bool marshals as a 4-byte Win32 BOOL */

enum {
    R_SUCCESS = 0, R_ERROR = -1001, R_NOT_INITIALIZED = -1002, R_RESOURCE_IN_USE = -1004,
    R_ACCESS_DENIED = -1005, R_INVALID_HANDLE = -1006, R_INVALID_PARAMETER = -1009,
    R_TIMEOUT = -1011, R_ABORT = -1012, R_INVALID_BUFFER = -1013, R_NOT_AVAILABLE = -1014
};
enum { EV_NEW_BUFFER = 1, EV_DEVICE = 4, EV_PNP = 1000 };
static const uint64_t INFINITE_WAIT = 0xFFFFFFFFull;

static std::mutex g_mtx;
static std::condition_variable g_cv;
typedef std::unique_lock<std::mutex> Lock;
static std::unordered_set<const void *> g_live;

/* ------------------------------------------------------------------------------------------------
 * Last error and trace
 * ----------------------------------------------------------------------------------------------*/
static thread_local int t_errCode = 0;
static thread_local std::string t_errText = "no error";

static struct {
    bool enabled = false, toFile = false, toDebugger = false;
    bool maskError = true, maskWarning = true, maskInfo = true;
    bool optTimestamp = false, optDiff = false, optPrefix = false;
    FILE *file = nullptr;
    std::chrono::steady_clock::time_point last = std::chrono::steady_clock::now();
} g_trace;

static void traceLine(const char *level, const std::string &text)
{
    if (!g_trace.enabled) return;
    if ((!strcmp(level, "ERROR") && !g_trace.maskError) || (!strcmp(level, "WARNING") && !g_trace.maskWarning) ||
        (!strcmp(level, "INFO") && !g_trace.maskInfo)) return;
    std::string line;
    if (g_trace.optPrefix) line += "[bgapi2] ";
    if (g_trace.optTimestamp) {
        char b[64]; timespec ts; clock_gettime(CLOCK_REALTIME, &ts); tm t; localtime_r(&ts.tv_sec, &t);
        size_t n = strftime(b, sizeof b, "%Y-%m-%d %H:%M:%S", &t);
        snprintf(b + n, sizeof b - n, ".%03ld ", ts.tv_nsec / 1000000);
        line += b;
    }
    auto now = std::chrono::steady_clock::now();
    if (g_trace.optDiff) {
        char b[48];
        snprintf(b, sizeof b, "+%.6fs ", std::chrono::duration<double>(now - g_trace.last).count());
        line += b;
    }
    g_trace.last = now;
    line += std::string(level) + ": " + text + "\n";
    if (g_trace.toFile && g_trace.file) { fputs(line.c_str(), g_trace.file); fflush(g_trace.file); }
    if (g_trace.toDebugger) fputs(line.c_str(), stderr);
}

static void info(const char *fmt, ...)
{
    char b[512]; va_list ap; va_start(ap, fmt); vsnprintf(b, sizeof b, fmt, ap); va_end(ap);
    traceLine("INFO", b);
}

static int fail(int code, const char *func, const char *fmt, ...)
{
    char b[512]; va_list ap; va_start(ap, fmt); vsnprintf(b, sizeof b, fmt, ap); va_end(ap);
    t_errCode = code;
    t_errText = std::string(func) + ": " + b;
    traceLine("ERROR", t_errText);
    return code;
}
#define FAIL(code, ...) fail(code, __func__, __VA_ARGS__)

/* ------------------------------------------------------------------------------------------------
 * Objects
 * ----------------------------------------------------------------------------------------------*/
enum Kind { K_SYSTEM = 1, K_IFACE, K_DEVICE, K_STREAM, K_BUFFER, K_NODEMAP, K_NODE, K_EVENT, K_IMGPROC, K_IMAGE };

struct Obj {
    int kind;
    explicit Obj(int k) : kind(k) { g_live.insert(this); }
    virtual ~Obj() {}
};

static void kill(Obj *o) { g_live.erase(o); }

template <class T> static T *look(void *h, int kind, const char *func)
{
    if (!h || !g_live.count(h) || static_cast<Obj *>(h)->kind != kind) {
        fail(R_INVALID_HANDLE, func, "invalid handle %p", h);
        return nullptr;
    }
    return static_cast<T *>(h);
}
#define GET(T, var, h) T *var = look<T>((void *)(h), T::KIND, __func__); if (!var) return R_INVALID_HANDLE

static int putStr(const std::string &s, char *buf, uint64_t *size, const char *func)
{
    if (!size) return fail(R_INVALID_PARAMETER, func, "size pointer is null");
    if (!buf) { *size = s.size() + 1; return R_SUCCESS; }
    if (*size < s.size() + 1) return fail(R_INVALID_PARAMETER, func, "buffer of %llu bytes is too small for %zu", (unsigned long long)*size, s.size() + 1);
    memcpy(buf, s.c_str(), s.size() + 1);
    *size = s.size() + 1;
    return R_SUCCESS;
}
#define PUT(s) return putStr((s), buf, size, __func__)

static std::string str(const char *s) { return s ? std::string(s) : std::string(); }

struct EventData {
    std::string id, serial, name;
    uint64_t pnpType = 0, timestamp = 0;
};

/* Everything that can register events, be opened and be waited on. */
struct Module : Obj {
    bool open = false;
    std::set<int> registered;
    std::map<int, std::deque<EventData>> queues;
    int waiters = 0, cancelPending = 0;
    long cancelGen = 0;
    explicit Module(int k) : Obj(k) {}
};

struct Node;
struct NodeMap : Obj {
    static const int KIND = K_NODEMAP;
    std::vector<Node *> nodes;
    NodeMap() : Obj(K_NODEMAP) {}
};

struct Device;
struct Node : Obj {
    static const int KIND = K_NODE;
    std::string name, iface, tip, unit;
    Device *dev = nullptr;           /* camera feature: follows the device's open state and access */
    bool ro = false, lockWhileGrabbing = false, hasInc = false;
    int64_t i = 0, imin = 0, imax = 0, iinc = 1, address = 0, maxLen = 0;
    double d = 0, dmin = 0, dmax = 0;
    std::string s;
    std::vector<uint8_t> reg;
    std::vector<Node *> entries;     /* IEnumeration */
    size_t cur = 0;
    std::function<int64_t()> liveI;  /* module info nodes, read live */
    std::function<std::string()> liveS;
    std::function<double()> liveD;   /* a float that lives elsewhere (Gain per selector) */
    std::function<void(double)> storeD;
    std::function<int()> exec;       /* ICommand */
    NodeMap *enumMap = nullptr, *selected = nullptr, *children = nullptr;
    Node(const std::string &n, const std::string &t) : Obj(K_NODE), name(n), iface(t) {}
};

static Node *entryOf(Node *n) { return n->entries.empty() ? nullptr : n->entries[n->cur]; }

struct Interface;
struct DataStream;
struct Buffer;

struct System : Module {
    static const int KIND = K_SYSTEM;
    std::string path, file;
    Interface *iface = nullptr;
    bool ifListReported = false;
    NodeMap *map = nullptr;
    System() : Module(K_SYSTEM) {}
};

struct Camera { std::string serial, model; };

struct Interface : Module {
    static const int KIND = K_IFACE;
    System *sys;
    std::string id;
    std::vector<std::string> listed;                 /* device ids of the last UpdateDeviceList */
    std::map<std::string, Device *> devices;         /* every device seen, by id */
    bool listReported = false;
    std::map<std::string, std::string> pnpKnown;     /* serial -> device id, while PnP is registered */
    NodeMap *map = nullptr;
    explicit Interface(System *s) : Module(K_IFACE), sys(s) {}
};

struct Pending { Node *node; std::function<void()> apply; };

struct Device : Module {
    static const int KIND = K_DEVICE;
    Interface *ifc;
    std::string id, serial, model;
    bool present = true, readOnly = false, acquisitionStarted = false, updateMode = false;
    bool stacking = false, stackReplace = false;
    std::vector<Pending> stack;
    NodeMap *remote = nullptr, *update = nullptr, *map = nullptr;
    Node *width = nullptr, *height = nullptr, *pixelFormat = nullptr, *exposure = nullptr, *reverseX = nullptr,
         *triggerMode = nullptr;
    std::vector<double> gains;
    DataStream *stream = nullptr;
    Device() : Module(K_DEVICE) {}
};

enum BufState { B_IDLE, B_INPUT, B_OUTPUT };

struct Buffer : Module {
    static const int KIND = K_BUFFER;
    uint8_t *mem = nullptr;
    uint64_t memSize = 0;
    bool owned = true;
    void *userPtr = nullptr;
    DataStream *ds = nullptr;
    int state = B_IDLE;
    bool newData = false, incomplete = false, imagePresent = false;
    uint64_t width = 0, height = 0, frameId = 0, timestamp = 0, sizeFilled = 0, deliveredHeight = 0;
    std::string pixelFormat;
    NodeMap *map = nullptr, *chunk = nullptr;
    Buffer() : Module(K_BUFFER) { open = true; }
};

struct DataStream : Module {
    static const int KIND = K_STREAM;
    Device *dev;
    std::string id = "Stream0";
    std::vector<Buffer *> announced;
    std::deque<Buffer *> input, output;
    uint64_t delivered = 0, underrun = 0, started = 0, frameCounter = 0, remaining = 0;
    bool grabbing = false;
    int triggers = 0;
    long generation = 0;             /* the acquisition thread of an earlier open ends when it changes */
    NodeMap *map = nullptr;
    explicit DataStream(Device *d) : Module(K_STREAM), dev(d) {}
};

struct Event : Obj {
    static const int KIND = K_EVENT;
    int type;
    bool filled = false;
    EventData data;
    explicit Event(int t) : Obj(K_EVENT), type(t) {}
};

struct ImgProc : Obj {
    static const int KIND = K_IMGPROC;
    NodeMap *map = nullptr;
    ImgProc() : Obj(K_IMGPROC) {}
};

struct Image : Obj {
    static const int KIND = K_IMAGE;
    uint32_t width = 0, height = 0;
    std::string format;
    uint8_t *mem = nullptr;
    std::vector<uint8_t> own;
    NodeMap *map = nullptr;
    Image() : Obj(K_IMAGE) {}
};

/* ------------------------------------------------------------------------------------------------
 * Node construction helpers
 * ----------------------------------------------------------------------------------------------*/
static Node *addNode(NodeMap *m, const std::string &name, const std::string &type, const std::string &tip)
{
    Node *n = new Node(name, type);
    n->tip = tip;
    m->nodes.push_back(n);
    return n;
}
static Node *infoS(NodeMap *m, const char *name, std::function<std::string()> f)
{
    Node *n = addNode(m, name, "IString", std::string("Module information: ") + name);
    n->ro = true; n->liveS = f;
    return n;
}
static Node *infoI(NodeMap *m, const char *name, std::function<int64_t()> f)
{
    Node *n = addNode(m, name, "IInteger", std::string("Module information: ") + name);
    n->ro = true; n->liveI = f; n->imin = 0; n->imax = INT64_MAX; n->hasInc = true;
    return n;
}

static int bytesPerPixel(const std::string &f) { return f == "Mono8" ? 1 : (f == "RGB8" || f == "BGR8") ? 3 : 0; }

/* ------------------------------------------------------------------------------------------------
 * Producer files
 * ----------------------------------------------------------------------------------------------*/
static std::string g_env;
static bool g_envSet = false;
static std::vector<std::string> g_producers;
static std::map<std::string, System *> g_loaded;     /* full path -> loaded system */

static std::string baseName(const std::string &p) { size_t k = p.rfind('/'); return k == std::string::npos ? p : p.substr(k + 1); }
static bool endsWith(const std::string &s, const char *e) { size_t n = strlen(e); return s.size() >= n && s.compare(s.size() - n, n, e) == 0; }

static std::vector<Camera> readCameras(const std::string &path)
{
    std::vector<Camera> cams;
    std::ifstream in(path);
    std::string line;
    while (std::getline(in, line)) {
        std::istringstream ls(line);
        Camera c;
        if (!(ls >> c.serial) || c.serial[0] == '#') continue;
        std::getline(ls, c.model);
        c.model.erase(0, c.model.find_first_not_of(" \t\r"));
        c.model.erase(c.model.find_last_not_of(" \t\r") + 1);
        if (c.model.empty()) c.model = "StandInCam";
        cams.push_back(c);
    }
    return cams;
}

static std::string deviceIdOf(const std::string &serial) { return "DEV_" + serial; }

/* ------------------------------------------------------------------------------------------------
 * Waiting (filled buffers, events) with cancellation
 * ----------------------------------------------------------------------------------------------*/
static int waitFor(Lock &lk, Module *m, uint64_t timeout, const char *func, std::function<bool()> ready,
                   std::function<void()> poll = nullptr)
{
    if (poll) poll();
    if (ready()) return R_SUCCESS;
    if (m->cancelPending) { m->cancelPending = 0; return fail(R_ABORT, func, "wait cancelled"); }
    auto now = std::chrono::steady_clock::now();
    auto deadline = timeout >= INFINITE_WAIT ? now + std::chrono::hours(24 * 365) : now + std::chrono::milliseconds(timeout);
    long gen = m->cancelGen;
    m->waiters++;
    int rc = R_TIMEOUT;
    for (;;) {
        g_cv.wait_until(lk, std::min(deadline, std::chrono::steady_clock::now() + std::chrono::milliseconds(20)));
        if (poll) poll();
        if (ready()) { rc = R_SUCCESS; break; }
        if (m->cancelGen != gen) { rc = R_ABORT; break; }
        if (!m->open) { rc = R_NOT_INITIALIZED; break; }
        if (std::chrono::steady_clock::now() >= deadline) break;
    }
    m->waiters--;
    if (rc == R_ABORT) return fail(rc, func, "wait cancelled");
    if (rc == R_NOT_INITIALIZED) return fail(rc, func, "module closed while waiting");
    if (rc == R_TIMEOUT) return fail(rc, func, "no data within %llu ms", (unsigned long long)timeout);
    return rc;
}

static void cancelWait(Module *m)
{
    if (m->waiters > 0) m->cancelGen++; else m->cancelPending = 1;
    g_cv.notify_all();
}

/* ------------------------------------------------------------------------------------------------
 * Global functions: search path, producers, last error, trace
 * ----------------------------------------------------------------------------------------------*/
EXPORT int bgapi2_GetLastError(int *code, char *buf, uint64_t *size)
{
    if (code) *code = t_errCode;
    if (!size) return R_SUCCESS;
    if (!buf) { *size = t_errText.size() + 1; return R_SUCCESS; }
    if (*size == 0) return R_SUCCESS;
    size_t n = std::min<uint64_t>(*size - 1, t_errText.size());
    memcpy(buf, t_errText.data(), n);
    buf[n] = 0;
    *size = n + 1;
    return R_SUCCESS;
}

EXPORT int bgapi2_SetEnv(const char *path)
{
    Lock lk(g_mtx);
    if (!path) return FAIL(R_INVALID_PARAMETER, "path is null");
    g_env = path; g_envSet = true;
    return R_SUCCESS;
}

EXPORT int bgapi2_UpdateTLProducerList()
{
    Lock lk(g_mtx);
    std::string env = g_envSet ? g_env : str(getenv("GENICAM_GENTL64_PATH"));
    std::vector<std::string> found;
    std::stringstream ss(env);
    std::string dir;
    while (std::getline(ss, dir, ':')) {
        if (dir.empty()) continue;
        struct stat st;
        if (stat(dir.c_str(), &st) != 0) continue;
        if (S_ISREG(st.st_mode)) { if (endsWith(dir, ".cti")) found.push_back(dir); continue; }
        DIR *d = opendir(dir.c_str());
        if (!d) continue;
        std::vector<std::string> files;
        while (dirent *e = readdir(d)) {
            std::string f = e->d_name, full = dir + "/" + f;
            if (endsWith(f, ".cti") && stat(full.c_str(), &st) == 0 && S_ISREG(st.st_mode)) files.push_back(full);
        }
        closedir(d);
        std::sort(files.begin(), files.end());
        found.insert(found.end(), files.begin(), files.end());
    }
    g_producers.clear();
    for (auto &f : found) {
        char real[PATH_MAX];
        std::string p = realpath(f.c_str(), real) ? real : f;
        if (std::find(g_producers.begin(), g_producers.end(), p) == g_producers.end()) g_producers.push_back(p);
    }
    return R_SUCCESS;
}

EXPORT int bgapi2_GetNumTLProducer(uint32_t *num)
{
    Lock lk(g_mtx);
    if (!num) return FAIL(R_INVALID_PARAMETER, "num is null");
    *num = (uint32_t)g_producers.size();
    return R_SUCCESS;
}

static void buildSystemNodes(System *s);

static int loadProducer(const std::string &given, void **out, const char *func)
{
    if (!out) return fail(R_INVALID_PARAMETER, func, "handle pointer is null");
    char real[PATH_MAX];
    struct stat st;
    if (!realpath(given.c_str(), real) || stat(real, &st) != 0 || !S_ISREG(st.st_mode))
        return fail(R_ERROR, func, "producer file '%s' not found", given.c_str());
    auto it = g_loaded.find(real);
    if (it != g_loaded.end()) { *out = it->second; return fail(R_RESOURCE_IN_USE, func, "producer '%s' is already loaded", real); }
    System *s = new System();
    s->path = real; s->file = baseName(real);
    s->iface = new Interface(s);
    s->iface->id = "IF0_" + s->file;
    buildSystemNodes(s);
    g_loaded[real] = s;
    *out = s;
    info("producer '%s' loaded", real);
    return R_SUCCESS;
}

EXPORT int bgapi2_LoadTLProducerByIndex(uint32_t index, void **sys)
{
    Lock lk(g_mtx);
    if (index >= g_producers.size()) return FAIL(R_INVALID_PARAMETER, "producer index %u out of range", index);
    return loadProducer(g_producers[index], sys, __func__);
}

EXPORT int bgapi2_LoadTLProducer(const char *path, void **sys)
{
    Lock lk(g_mtx);
    return loadProducer(str(path), sys, __func__);
}

static void closeSystem(System *s);

EXPORT int bgapi2_UnloadTLProducer(void *h)
{
    Lock lk(g_mtx);
    GET(System, s, h);
    closeSystem(s);
    g_loaded.erase(s->path);
    kill(s->iface);
    for (auto &d : s->iface->devices) { kill(d.second); if (d.second->stream) kill(d.second->stream); }
    kill(s);
    info("producer '%s' unloaded", s->path.c_str());
    return R_SUCCESS;
}

EXPORT void bgapi2_TraceEnable(BOOL4 b) { Lock lk(g_mtx); g_trace.enabled = b; }
EXPORT void bgapi2_TraceActivateOutputToFile(BOOL4 b, const char *name)
{
    Lock lk(g_mtx);
    if (g_trace.file) { fclose(g_trace.file); g_trace.file = nullptr; }
    g_trace.toFile = b;
    if (b && name) g_trace.file = fopen(name, "a");
}
EXPORT void bgapi2_TraceActivateOutputToDebugger(BOOL4 b) { Lock lk(g_mtx); g_trace.toDebugger = b; }
EXPORT void bgapi2_TraceActivateMaskError(BOOL4 b) { Lock lk(g_mtx); g_trace.maskError = b; }
EXPORT void bgapi2_TraceActivateMaskWarning(BOOL4 b) { Lock lk(g_mtx); g_trace.maskWarning = b; }
EXPORT void bgapi2_TraceActivateMaskInformation(BOOL4 b) { Lock lk(g_mtx); g_trace.maskInfo = b; }
EXPORT void bgapi2_TraceActivateOutputOptionTimestamp(BOOL4 b) { Lock lk(g_mtx); g_trace.optTimestamp = b; }
EXPORT void bgapi2_TraceActivateOutputOptionTimestampDiff(BOOL4 b) { Lock lk(g_mtx); g_trace.optDiff = b; }
EXPORT void bgapi2_TraceActivateOutputOptionPrefix(BOOL4 b) { Lock lk(g_mtx); g_trace.optPrefix = b; }

/* ------------------------------------------------------------------------------------------------
 * System
 * ----------------------------------------------------------------------------------------------*/
static const char *VENDOR = "Stand-in Vendor";
static const char *TLTYPE = "Custom";

static void buildSystemNodes(System *s)
{
    s->map = new NodeMap();
    infoS(s->map, "TLID", [s] { return s->file; });
    infoS(s->map, "TLVendorName", [] { return std::string(VENDOR); });
    infoS(s->map, "TLModelName", [] { return std::string("Stand-in producer"); });
    infoS(s->map, "TLVersion", [] { return std::string("1.0"); });
    infoS(s->map, "TLType", [] { return std::string(TLTYPE); });
    infoS(s->map, "TLFileName", [s] { return s->file; });
    infoS(s->map, "TLPath", [s] { return s->path; });
    infoS(s->map, "TLDisplayName", [s] { return "Stand-in producer " + s->file; });
    infoI(s->map, "NumInterfaces", [] { return (int64_t)1; });
}

EXPORT int BGAPI2_System_GetID(void *h, char *buf, uint64_t *size) { Lock lk(g_mtx); GET(System, s, h); PUT(s->file); }
EXPORT int BGAPI2_System_GetVendor(void *h, char *buf, uint64_t *size) { Lock lk(g_mtx); GET(System, s, h); PUT(VENDOR); }
EXPORT int BGAPI2_System_GetModel(void *h, char *buf, uint64_t *size) { Lock lk(g_mtx); GET(System, s, h); PUT("Stand-in producer"); }
EXPORT int BGAPI2_System_GetVersion(void *h, char *buf, uint64_t *size) { Lock lk(g_mtx); GET(System, s, h); PUT("1.0"); }
EXPORT int BGAPI2_System_GetTLType(void *h, char *buf, uint64_t *size) { Lock lk(g_mtx); GET(System, s, h); PUT(TLTYPE); }
EXPORT int BGAPI2_System_GetFileName(void *h, char *buf, uint64_t *size) { Lock lk(g_mtx); GET(System, s, h); PUT(s->file); }
EXPORT int BGAPI2_System_GetPathName(void *h, char *buf, uint64_t *size) { Lock lk(g_mtx); GET(System, s, h); PUT(s->path); }
EXPORT int BGAPI2_System_GetDisplayName(void *h, char *buf, uint64_t *size) { Lock lk(g_mtx); GET(System, s, h); PUT("Stand-in producer " + s->file); }
EXPORT int BGAPI2_System_GetNodeMap(void *h, void **map) { Lock lk(g_mtx); GET(System, s, h); *map = s->map; return R_SUCCESS; }
EXPORT int BGAPI2_System_GetNodeMapFlat(void *h, void **map) { Lock lk(g_mtx); GET(System, s, h); *map = s->map; return R_SUCCESS; }

EXPORT int BGAPI2_System_Open(void *h)
{
    Lock lk(g_mtx);
    GET(System, s, h);
    if (s->open) return FAIL(R_RESOURCE_IN_USE, "system '%s' is already open", s->file.c_str());
    s->open = true; s->ifListReported = false;
    info("system '%s' opened", s->file.c_str());
    return R_SUCCESS;
}

static void closeInterface(Interface *i);
static void closeSystem(System *s)
{
    closeInterface(s->iface);
    if (s->open) info("system '%s' closed", s->file.c_str());
    s->open = false;
}

EXPORT int BGAPI2_System_Close(void *h)
{
    Lock lk(g_mtx);
    GET(System, s, h);
    if (!s->open) return FAIL(R_NOT_INITIALIZED, "system '%s' is not open", s->file.c_str());
    closeSystem(s);
    return R_SUCCESS;
}

#define OPEN_SYSTEM(s, h) GET(System, s, h); \
    if (!s->open) return FAIL(R_NOT_INITIALIZED, "system '%s' is not open", s->file.c_str())

static Interface *ifaceById(System *s, const char *id, const char *func)
{
    if (str(id) != s->iface->id) { fail(R_INVALID_PARAMETER, func, "no interface '%s'", str(id).c_str()); return nullptr; }
    return s->iface;
}

EXPORT int BGAPI2_System_UpdateInterfaceList(void *h, BOOL4 *changed, uint64_t timeout)
{
    Lock lk(g_mtx);
    OPEN_SYSTEM(s, h);
    if (changed) *changed = !s->ifListReported;
    s->ifListReported = true;
    return R_SUCCESS;
}

EXPORT int BGAPI2_System_GetNumInterfaces(void *h, uint32_t *n) { Lock lk(g_mtx); OPEN_SYSTEM(s, h); *n = 1; return R_SUCCESS; }

EXPORT int BGAPI2_System_GetInterfaceID(void *h, uint32_t index, char *buf, uint64_t *size)
{
    Lock lk(g_mtx);
    OPEN_SYSTEM(s, h);
    if (index != 0) return FAIL(R_INVALID_PARAMETER, "interface index %u out of range", index);
    PUT(s->iface->id);
}

EXPORT int BGAPI2_System_GetInterfaceDisplayName(void *h, const char *id, char *buf, uint64_t *size)
{
    Lock lk(g_mtx);
    OPEN_SYSTEM(s, h);
    if (!ifaceById(s, id, __func__)) return R_INVALID_PARAMETER;
    PUT("Stand-in interface");
}

EXPORT int BGAPI2_System_GetInterfaceTLType(void *h, const char *id, char *buf, uint64_t *size)
{
    Lock lk(g_mtx);
    OPEN_SYSTEM(s, h);
    if (!ifaceById(s, id, __func__)) return R_INVALID_PARAMETER;
    PUT(TLTYPE);
}

static void buildInterfaceNodes(Interface *i)
{
    i->map = new NodeMap();
    infoS(i->map, "InterfaceID", [i] { return i->id; });
    infoS(i->map, "InterfaceDisplayName", [] { return std::string("Stand-in interface"); });
    infoS(i->map, "InterfaceType", [] { return std::string(TLTYPE); });
    infoI(i->map, "NumDevices", [i] { return (int64_t)i->listed.size(); });
}

EXPORT int BGAPI2_System_OpenInterface(void *h, const char *id, void **out)
{
    Lock lk(g_mtx);
    OPEN_SYSTEM(s, h);
    Interface *i = ifaceById(s, id, __func__);
    if (!i) return R_INVALID_PARAMETER;
    if (i->open) return FAIL(R_RESOURCE_IN_USE, "interface '%s' is already open", i->id.c_str());
    if (!i->map) buildInterfaceNodes(i);
    i->open = true; i->listReported = false;
    *out = i;
    info("interface '%s' opened", i->id.c_str());
    return R_SUCCESS;
}

/* ------------------------------------------------------------------------------------------------
 * Interface
 * ----------------------------------------------------------------------------------------------*/
static void closeDevice(Device *d);
static void closeInterface(Interface *i)
{
    for (auto &d : i->devices) closeDevice(d.second);
    if (i->open) info("interface '%s' closed", i->id.c_str());
    i->open = false;
    i->registered.clear(); i->queues.clear();
    g_cv.notify_all();
}

EXPORT int BGAPI2_System_CloseInterface(void *hs, void *hi)
{
    Lock lk(g_mtx);
    GET(System, s, hs);
    GET(Interface, i, hi);
    if (i->sys != s) return FAIL(R_INVALID_PARAMETER, "interface does not belong to this system");
    if (!i->open) return FAIL(R_NOT_INITIALIZED, "interface '%s' is not open", i->id.c_str());
    closeInterface(i);
    return R_SUCCESS;
}

#define OPEN_IFACE(i, h) GET(Interface, i, h); \
    if (!i->open) return FAIL(R_NOT_INITIALIZED, "interface '%s' is not open", i->id.c_str())

EXPORT int BGAPI2_Interface_GetDisplayName(void *h, char *buf, uint64_t *size) { Lock lk(g_mtx); OPEN_IFACE(i, h); PUT("Stand-in interface"); }
EXPORT int BGAPI2_Interface_GetTLType(void *h, char *buf, uint64_t *size) { Lock lk(g_mtx); OPEN_IFACE(i, h); PUT(TLTYPE); }
EXPORT int BGAPI2_Interface_GetNodeMap(void *h, void **map) { Lock lk(g_mtx); OPEN_IFACE(i, h); *map = i->map; return R_SUCCESS; }
EXPORT int BGAPI2_Interface_GetNodeMapFlat(void *h, void **map) { Lock lk(g_mtx); OPEN_IFACE(i, h); *map = i->map; return R_SUCCESS; }

static void buildDevice(Device *d);

EXPORT int BGAPI2_Interface_UpdateDeviceList(void *h, BOOL4 *changed, uint64_t timeout)
{
    Lock lk(g_mtx);
    OPEN_IFACE(i, h);
    std::vector<std::string> ids;
    for (auto &c : readCameras(i->sys->path)) {
        std::string id = deviceIdOf(c.serial);
        if (std::find(ids.begin(), ids.end(), id) != ids.end()) continue;
        ids.push_back(id);
        Device *&d = i->devices[id];
        if (!d) {
            d = new Device();
            d->ifc = i; d->id = id; d->serial = c.serial; d->model = c.model;
            buildDevice(d);
        }
    }
    for (auto &d : i->devices) d.second->present = std::find(ids.begin(), ids.end(), d.first) != ids.end();
    if (changed) *changed = !i->listReported || ids != i->listed;
    i->listReported = true;
    i->listed = ids;
    return R_SUCCESS;
}

EXPORT int BGAPI2_Interface_GetNumDevices(void *h, uint32_t *n) { Lock lk(g_mtx); OPEN_IFACE(i, h); *n = (uint32_t)i->listed.size(); return R_SUCCESS; }

EXPORT int BGAPI2_Interface_GetDeviceID(void *h, uint32_t index, char *buf, uint64_t *size)
{
    Lock lk(g_mtx);
    OPEN_IFACE(i, h);
    if (index >= i->listed.size()) return FAIL(R_INVALID_PARAMETER, "device index %u out of range", index);
    PUT(i->listed[index]);
}

static Device *deviceById(Interface *i, const char *id, const char *func)
{
    auto it = i->devices.find(str(id));
    if (it == i->devices.end() || !it->second->present) {
        fail(R_NOT_AVAILABLE, func, "no device '%s' on interface '%s'", str(id).c_str(), i->id.c_str());
        return nullptr;
    }
    return it->second;
}

static std::string accessStatus(Device *d) { return !d->open ? "ReadWrite" : d->readOnly ? "OpenReadOnly" : "OpenReadWrite"; }
static std::string displayName(Device *d) { return d->model + " (" + d->serial + ")"; }

#define DEVICE_BY_ID(d) OPEN_IFACE(i, h); Device *d = deviceById(i, id, __func__); if (!d) return R_NOT_AVAILABLE
EXPORT int BGAPI2_Interface_GetDeviceVendor(void *h, const char *id, char *buf, uint64_t *size) { Lock lk(g_mtx); DEVICE_BY_ID(d); PUT(VENDOR); }
EXPORT int BGAPI2_Interface_GetDeviceModel(void *h, const char *id, char *buf, uint64_t *size) { Lock lk(g_mtx); DEVICE_BY_ID(d); PUT(d->model); }
EXPORT int BGAPI2_Interface_GetDeviceSerialNumber(void *h, const char *id, char *buf, uint64_t *size) { Lock lk(g_mtx); DEVICE_BY_ID(d); PUT(d->serial); }
EXPORT int BGAPI2_Interface_GetDeviceTLType(void *h, const char *id, char *buf, uint64_t *size) { Lock lk(g_mtx); DEVICE_BY_ID(d); PUT(TLTYPE); }
EXPORT int BGAPI2_Interface_GetDeviceDisplayName(void *h, const char *id, char *buf, uint64_t *size) { Lock lk(g_mtx); DEVICE_BY_ID(d); PUT(displayName(d)); }
EXPORT int BGAPI2_Interface_GetDeviceAccessStatus(void *h, const char *id, char *buf, uint64_t *size) { Lock lk(g_mtx); DEVICE_BY_ID(d); PUT(accessStatus(d)); }

EXPORT int BGAPI2_Interface_CreateDevice(void *h, const char *id, void **out)
{
    Lock lk(g_mtx);
    DEVICE_BY_ID(d);
    *out = d;
    return R_SUCCESS;
}

static int openDevice(void *h, const char *id, void **out, bool readOnly, const char *how, const char *func)
{
    Interface *i = look<Interface>(h, K_IFACE, func);
    if (!i) return R_INVALID_HANDLE;
    if (!i->open) return fail(R_NOT_INITIALIZED, func, "interface '%s' is not open", i->id.c_str());
    Device *d = deviceById(i, id, func);
    if (!d) return R_NOT_AVAILABLE;
    if (d->open) return fail(R_RESOURCE_IN_USE, func, "device '%s' is already open", d->id.c_str());
    d->open = true; d->readOnly = readOnly;
    *out = d;
    info("device '%s' opened %s", d->id.c_str(), how);
    return R_SUCCESS;
}
EXPORT int BGAPI2_Interface_OpenDevice(void *h, const char *id, void **out) { Lock lk(g_mtx); return openDevice(h, id, out, false, "read/write", __func__); }
EXPORT int BGAPI2_Interface_OpenDeviceExclusive(void *h, const char *id, void **out) { Lock lk(g_mtx); return openDevice(h, id, out, false, "exclusive", __func__); }
EXPORT int BGAPI2_Interface_OpenDeviceReadOnly(void *h, const char *id, void **out) { Lock lk(g_mtx); return openDevice(h, id, out, true, "read-only", __func__); }

static void closeStream(DataStream *ds);
static void closeDevice(Device *d)
{
    if (d->stream) closeStream(d->stream);
    if (d->open) info("device '%s' closed", d->id.c_str());
    d->open = false; d->readOnly = false; d->acquisitionStarted = false; d->updateMode = false;
    d->stacking = false; d->stack.clear();
    d->registered.clear(); d->queues.clear();
    g_cv.notify_all();
}

EXPORT int BGAPI2_Interface_CloseDevice(void *hi, void *hd)
{
    Lock lk(g_mtx);
    GET(Interface, i, hi);
    GET(Device, d, hd);
    if (d->ifc != i) return FAIL(R_INVALID_PARAMETER, "device does not belong to this interface");
    if (!d->open) return FAIL(R_NOT_INITIALIZED, "device '%s' is not open", d->id.c_str());
    closeDevice(d);
    return R_SUCCESS;
}

/* ------------------------------------------------------------------------------------------------
 * Device and its features
 * ----------------------------------------------------------------------------------------------*/
static bool grabbing(Device *d) { return d->acquisitionStarted || (d->stream && d->stream->grabbing); }

static Node *feature(Device *d, const char *name, const char *type, const char *tip)
{
    Node *n = addNode(d->remote, name, type, tip);
    n->dev = d;
    return n;
}

static Node *intFeature(Device *d, const char *name, int64_t v, int64_t mn, int64_t mx, int64_t inc, const char *tip)
{
    Node *n = feature(d, name, "IInteger", tip);
    n->i = v; n->imin = mn; n->imax = mx; n->iinc = inc; n->hasInc = true;
    return n;
}

static Node *enumFeature(Device *d, const char *name, std::vector<std::string> entries, const char *tip)
{
    Node *n = feature(d, name, "IEnumeration", tip);
    n->enumMap = new NodeMap();
    for (size_t k = 0; k < entries.size(); k++) {
        Node *e = addNode(n->enumMap, entries[k], "IEnumEntry", name + (" entry " + entries[k]));
        e->i = (int64_t)k; e->ro = true; e->dev = d;
        n->entries.push_back(e);
    }
    return n;
}


static void buildDevice(Device *d)
{
    d->remote = new NodeMap();
    Node *n;
    n = feature(d, "DeviceVendorName", "IString", "Name of the manufacturer"); n->ro = true; n->liveS = [] { return std::string(VENDOR); };
    n = feature(d, "DeviceModelName", "IString", "Model of the camera"); n->ro = true; n->liveS = [d] { return d->model; };
    n = feature(d, "DeviceSerialNumber", "IString", "Serial number"); n->ro = true; n->liveS = [d] { return d->serial; };
    n = feature(d, "DeviceUserID", "IString", "User-programmable identifier"); n->maxLen = 16;
    d->width = intFeature(d, "Width", 640, 16, 2048, 4, "Width of the image in pixels");
    d->height = intFeature(d, "Height", 480, 8, 1536, 2, "Height of the image in pixels");
    d->pixelFormat = enumFeature(d, "PixelFormat", {"Mono8", "RGB8", "BGR8"}, "Format of the pixels");
    d->width->lockWhileGrabbing = d->height->lockWhileGrabbing = d->pixelFormat->lockWhileGrabbing = true;
    d->exposure = feature(d, "ExposureTime", "IFloat", "Exposure time; the frame period follows it, at least 1 ms");
    d->exposure->d = 1000.0; d->exposure->dmin = 10.0; d->exposure->dmax = 1000000.0; d->exposure->unit = "us";
    Node *selector = enumFeature(d, "GainSelector", {"All", "Red", "Blue"}, "Selects which gain is controlled");
    d->gains.assign(3, 0.0);
    Node *gain = feature(d, "Gain", "IFloat", "Gain of the selected channel");
    gain->dmin = 0.0; gain->dmax = 24.0; gain->unit = "dB";
    gain->liveD = [d, selector] { return d->gains[selector->cur]; };
    gain->storeD = [d, selector](double v) { d->gains[selector->cur] = v; };
    selector->selected = new NodeMap();
    selector->selected->nodes.push_back(gain);
    d->reverseX = feature(d, "ReverseX", "IBoolean", "Mirrors the image horizontally");
    d->triggerMode = enumFeature(d, "TriggerMode", {"Off", "On"}, "Frames only on a trigger when On");
    n = feature(d, "TriggerSoftware", "ICommand", "Releases one frame while TriggerMode is On");
    n->exec = [d] { if (d->stream) d->stream->triggers++; g_cv.notify_all(); return R_SUCCESS; };
    n = feature(d, "AcquisitionStart", "ICommand", "Starts the camera's acquisition");
    n->exec = [d] { d->acquisitionStarted = true; info("device '%s' acquisition started", d->id.c_str()); g_cv.notify_all(); return R_SUCCESS; };
    n = feature(d, "AcquisitionStop", "ICommand", "Stops the camera's acquisition");
    n->exec = [d] { d->acquisitionStarted = false; info("device '%s' acquisition stopped", d->id.c_str()); g_cv.notify_all(); return R_SUCCESS; };
    n = feature(d, "PayloadSize", "IInteger", "Bytes of one image"); n->ro = true; n->imin = 0; n->imax = INT64_MAX; n->hasInc = true;
    n->liveI = [d] { return d->width->i * d->height->i * bytesPerPixel(entryOf(d->pixelFormat)->name); };
    n = feature(d, "UserData", "IRegister", "Free bytes for the user"); n->reg.assign(16, 0); n->address = 0x1000;

    d->update = new NodeMap();
    n = addNode(d->update, "DeviceFirmwareVersion", "IString", "Firmware version"); n->ro = true; n->dev = d;
    n->liveS = [] { return std::string("1.0.0"); };

    d->map = new NodeMap();
    infoS(d->map, "DeviceID", [d] { return d->id; });
    infoS(d->map, "DeviceVendorName", [] { return std::string(VENDOR); });
    infoS(d->map, "DeviceModelName", [d] { return d->model; });
    infoS(d->map, "DeviceSerialNumber", [d] { return d->serial; });
    infoS(d->map, "DeviceType", [] { return std::string(TLTYPE); });
    infoS(d->map, "DeviceDisplayName", [d] { return displayName(d); });
    infoS(d->map, "DeviceAccessStatus", [d] { return accessStatus(d); });
    infoI(d->map, "NumDataStreams", [] { return (int64_t)1; });

    d->stream = new DataStream(d);
}

#define OPEN_DEVICE(d, h) GET(Device, d, h); \
    if (!d->open) return FAIL(R_NOT_INITIALIZED, "device '%s' is not open", d->id.c_str())

EXPORT int BGAPI2_Device_GetVendor(void *h, char *buf, uint64_t *size) { Lock lk(g_mtx); GET(Device, d, h); PUT(VENDOR); }
EXPORT int BGAPI2_Device_GetModel(void *h, char *buf, uint64_t *size) { Lock lk(g_mtx); GET(Device, d, h); PUT(d->model); }
EXPORT int BGAPI2_Device_GetSerialNumber(void *h, char *buf, uint64_t *size) { Lock lk(g_mtx); GET(Device, d, h); PUT(d->serial); }
EXPORT int BGAPI2_Device_GetTLType(void *h, char *buf, uint64_t *size) { Lock lk(g_mtx); GET(Device, d, h); PUT(TLTYPE); }
EXPORT int BGAPI2_Device_GetDisplayName(void *h, char *buf, uint64_t *size) { Lock lk(g_mtx); GET(Device, d, h); PUT(displayName(d)); }
EXPORT int BGAPI2_Device_GetAccessStatus(void *h, char *buf, uint64_t *size) { Lock lk(g_mtx); GET(Device, d, h); PUT(accessStatus(d)); }
EXPORT int BGAPI2_Device_IsOpen(void *h, BOOL4 *v) { Lock lk(g_mtx); GET(Device, d, h); *v = d->open; return R_SUCCESS; }
EXPORT int BGAPI2_Device_GetNodeMap(void *h, void **map) { Lock lk(g_mtx); GET(Device, d, h); *map = d->map; return R_SUCCESS; }
EXPORT int BGAPI2_Device_GetNodeMapFlat(void *h, void **map) { Lock lk(g_mtx); GET(Device, d, h); *map = d->map; return R_SUCCESS; }
EXPORT int BGAPI2_Device_GetRemoteNodeMap(void *h, void **map) { Lock lk(g_mtx); OPEN_DEVICE(d, h); *map = d->remote; return R_SUCCESS; }
EXPORT int BGAPI2_Device_GetRemoteNodeMapFlat(void *h, void **map) { Lock lk(g_mtx); OPEN_DEVICE(d, h); *map = d->remote; return R_SUCCESS; }
EXPORT int BGAPI2_Device_GetRemoteConfigurationFile(void *h, char *buf, uint64_t *size) { Lock lk(g_mtx); OPEN_DEVICE(d, h); PUT(d->model + ".xml"); }
EXPORT int BGAPI2_Device_GetUpdateConfigurationFile(void *h, char *buf, uint64_t *size) { Lock lk(g_mtx); OPEN_DEVICE(d, h); PUT(d->model + "_Update.xml"); }
EXPORT int BGAPI2_Device_IsUpdateModeAvailable(void *h, BOOL4 *v) { Lock lk(g_mtx); GET(Device, d, h); *v = 1; return R_SUCCESS; }
EXPORT int BGAPI2_Device_IsUpdateModeActive(void *h, BOOL4 *v) { Lock lk(g_mtx); GET(Device, d, h); *v = d->updateMode; return R_SUCCESS; }

EXPORT int BGAPI2_Device_SetUpdateMode(void *h, BOOL4 on, const char *key)
{
    Lock lk(g_mtx);
    OPEN_DEVICE(d, h);
    if (on && grabbing(d)) return FAIL(R_RESOURCE_IN_USE, "device '%s' is acquiring", d->id.c_str());
    d->updateMode = on;
    info("device '%s' update mode %s", d->id.c_str(), on ? "on" : "off");
    return R_SUCCESS;
}

static int updateMap(void *h, void **map, const char *func)
{
    Device *d = look<Device>(h, K_DEVICE, func);
    if (!d) return R_INVALID_HANDLE;
    if (!d->open) return fail(R_NOT_INITIALIZED, func, "device '%s' is not open", d->id.c_str());
    if (!d->updateMode) return fail(R_NOT_AVAILABLE, func, "update mode of device '%s' is not active", d->id.c_str());
    *map = d->update;
    return R_SUCCESS;
}
EXPORT int BGAPI2_Device_GetUpdateNodeMap(void *h, void **map) { Lock lk(g_mtx); return updateMap(h, map, __func__); }
EXPORT int BGAPI2_Device_GetUpdateNodeMapFlat(void *h, void **map) { Lock lk(g_mtx); return updateMap(h, map, __func__); }

EXPORT int BGAPI2_Device_StartStacking(void *h, BOOL4 replace)
{
    Lock lk(g_mtx);
    OPEN_DEVICE(d, h);
    d->stacking = true; d->stackReplace = replace; d->stack.clear();
    return R_SUCCESS;
}

EXPORT int BGAPI2_Device_WriteStack(void *h)
{
    Lock lk(g_mtx);
    OPEN_DEVICE(d, h);
    if (!d->stacking) return FAIL(R_NOT_INITIALIZED, "StartStacking was not called on device '%s'", d->id.c_str());
    for (auto &p : d->stack) p.apply();
    d->stack.clear(); d->stacking = false;
    return R_SUCCESS;
}

static Node *findNode(NodeMap *m, const char *name)
{
    for (Node *n : m->nodes) if (n->name == str(name)) return n;
    return nullptr;
}

/* The node of that name in the map, else -1009. */
static int nodeByName(NodeMap *m, const char *name, void **out, const char *func)
{
    Node *n = findNode(m, name);
    if (!n) return fail(R_INVALID_PARAMETER, func, "no node '%s'", str(name).c_str());
    *out = n;
    return R_SUCCESS;
}

EXPORT int BGAPI2_Device_GetNode(void *h, const char *name, void **out)
{
    Lock lk(g_mtx);
    GET(Device, d, h);
    return nodeByName(d->map, name, out, __func__);
}

EXPORT int BGAPI2_Device_GetRemoteNode(void *h, const char *name, void **out)
{
    Lock lk(g_mtx);
    OPEN_DEVICE(d, h);
    return nodeByName(d->remote, name, out, __func__);
}

EXPORT int BGAPI2_Interface_GetNode(void *h, const char *name, void **out)
{
    Lock lk(g_mtx);
    OPEN_IFACE(i, h);
    return nodeByName(i->map, name, out, __func__);
}

/* ------------------------------------------------------------------------------------------------
 * Node maps and nodes
 * ----------------------------------------------------------------------------------------------*/
EXPORT int BGAPI2_NodeMap_getNode(void *h, const char *name, void **out)
{
    Lock lk(g_mtx);
    GET(NodeMap, m, h);
    return nodeByName(m, name, out, __func__);
}

EXPORT int BGAPI2_NodeMap_getNodeByIndex(void *h, uint64_t index, void **out)
{
    Lock lk(g_mtx);
    GET(NodeMap, m, h);
    if (index >= m->nodes.size()) return FAIL(R_INVALID_PARAMETER, "node index %llu out of range", (unsigned long long)index);
    *out = m->nodes[index];
    return R_SUCCESS;
}

EXPORT int BGAPI2_NodeMap_getNodeCount(void *h, uint64_t *count) { Lock lk(g_mtx); GET(NodeMap, m, h); *count = m->nodes.size(); return R_SUCCESS; }

EXPORT int BGAPI2_NodeMap_getNodePresent(void *h, const char *name, BOOL4 *present)
{
    Lock lk(g_mtx);
    GET(NodeMap, m, h);
    *present = findNode(m, name) != nullptr;
    return R_SUCCESS;
}

static bool locked(Node *n) { return n->lockWhileGrabbing && n->dev && grabbing(n->dev); }
static bool readOnlyNow(Node *n) { return n->ro || locked(n) || (n->dev && n->dev->readOnly); }

/* A camera feature needs its camera open. */
static int readable(Node *n, const char *func)
{
    if (n->dev && !n->dev->open) return fail(R_NOT_INITIALIZED, func, "device '%s' of node '%s' is not open", n->dev->id.c_str(), n->name.c_str());
    return R_SUCCESS;
}

static int writable(Node *n, const char *func)
{
    int rc = readable(n, func);
    if (rc) return rc;
    if (n->dev && n->dev->readOnly) return fail(R_ACCESS_DENIED, func, "device '%s' is open read-only", n->dev->id.c_str());
    if (n->ro) return fail(R_ACCESS_DENIED, func, "node '%s' is read-only", n->name.c_str());
    if (locked(n)) return fail(R_ACCESS_DENIED, func, "node '%s' is locked while acquisition runs", n->name.c_str());
    return R_SUCCESS;
}

/* Applies a checked write now, or keeps it for WriteStack while the device is stacking. */
static int commit(Node *n, std::function<void()> apply)
{
    Device *d = n->dev;
    if (d && d->stacking) {
        if (d->stackReplace)
            d->stack.erase(std::remove_if(d->stack.begin(), d->stack.end(), [n](const Pending &p) { return p.node == n; }), d->stack.end());
        d->stack.push_back({n, apply});
        return R_SUCCESS;
    }
    apply();
    return R_SUCCESS;
}

static int typeError(Node *n, const char *func, const char *want)
{
    return fail(R_INVALID_PARAMETER, func, "node '%s' is %s, not %s", n->name.c_str(), n->iface.c_str(), want);
}

#define NODE(n, h) Lock lk(g_mtx); GET(Node, n, h)
#define STRPROP(fn, expr) EXPORT int BGAPI2_Node_##fn(void *h, char *buf, uint64_t *size) { NODE(n, h); PUT(expr); }
STRPROP(getInterface, n->iface)
STRPROP(getExtension, "")
STRPROP(getToolTip, n->tip)
STRPROP(getDescription, n->tip + ".")
STRPROP(getName, n->name)
STRPROP(getDisplayname, n->name)
STRPROP(getVisibility, "Beginner")
STRPROP(getImposedAccessMode, n->ro ? "RO" : "RW")
STRPROP(getCurrentAccessMode, readOnlyNow(n) ? "RO" : "RW")
STRPROP(getAlias, "")
STRPROP(getRepresentation, n->iface == "IInteger" || n->iface == "IFloat" ? "Linear" : "")
STRPROP(getUnit, n->unit)

#define BOOLPROP(fn, expr) EXPORT int BGAPI2_Node_##fn(void *h, BOOL4 *v) { NODE(n, h); *v = (expr); return R_SUCCESS; }
BOOLPROP(getImplemented, 1)
BOOLPROP(getAvailable, 1)
BOOLPROP(getLocked, locked(n))
BOOLPROP(hasUnit, !n->unit.empty())
BOOLPROP(hasInc, n->hasInc)
BOOLPROP(isSelector, n->selected != nullptr)
BOOLPROP(isDone, 1)

EXPORT int BGAPI2_Node_getEventID(void *h, int64_t *v) { NODE(n, h); *v = 0; return R_SUCCESS; }

static NodeMap *childrenOf(Node *n) { if (!n->children) n->children = new NodeMap(); return n->children; }
EXPORT int BGAPI2_Node_getNodeMap(void *h, void **map) { NODE(n, h); *map = childrenOf(n); return R_SUCCESS; }
EXPORT int BGAPI2_Node_getNodeMapFlat(void *h, void **map) { NODE(n, h); *map = childrenOf(n); return R_SUCCESS; }
EXPORT int BGAPI2_Node_getSelectedFeatures(void *h, void **map) { NODE(n, h); *map = n->selected ? n->selected : childrenOf(n); return R_SUCCESS; }

EXPORT int BGAPI2_Node_getEnumNodeMap(void *h, void **map)
{
    NODE(n, h);
    if (!n->enumMap) return typeError(n, __func__, "IEnumeration");
    *map = n->enumMap;
    return R_SUCCESS;
}

EXPORT int BGAPI2_Node_execute(void *h)
{
    NODE(n, h);
    if (n->iface != "ICommand") return typeError(n, __func__, "ICommand");
    int rc = writable(n, __func__);
    if (rc) return rc;
    return n->exec();
}

static int getInt(Node *n, int64_t *v, const char *func)
{
    int rc = readable(n, func);
    if (rc) return rc;
    if (n->iface == "IInteger") *v = n->liveI ? n->liveI() : n->i;
    else if (n->iface == "IEnumeration") *v = entryOf(n)->i;
    else if (n->iface == "IEnumEntry") *v = n->i;
    else return typeError(n, func, "IInteger");
    return R_SUCCESS;
}

static int setInt(Node *n, int64_t v, const char *func)
{
    int rc = writable(n, func);
    if (rc) return rc;
    if (n->iface == "IInteger") {
        if (v < n->imin || v > n->imax || (v - n->imin) % n->iinc != 0)
            return fail(R_INVALID_PARAMETER, func, "value %lld of '%s' is outside %lld..%lld in steps of %lld", (long long)v,
                        n->name.c_str(), (long long)n->imin, (long long)n->imax, (long long)n->iinc);
        return commit(n, [n, v] { n->i = v; });
    }
    if (n->iface == "IEnumeration") {
        for (size_t k = 0; k < n->entries.size(); k++)
            if (n->entries[k]->i == v) return commit(n, [n, k] { n->cur = k; });
        return fail(R_INVALID_PARAMETER, func, "'%s' has no entry with value %lld", n->name.c_str(), (long long)v);
    }
    return typeError(n, func, "IInteger");
}

static int getDouble(Node *n, double *v, const char *func)
{
    int rc = readable(n, func);
    if (rc) return rc;
    if (n->iface != "IFloat") return typeError(n, func, "IFloat");
    *v = n->liveD ? n->liveD() : n->d;
    return R_SUCCESS;
}

static int setDouble(Node *n, double v, const char *func)
{
    int rc = writable(n, func);
    if (rc) return rc;
    if (n->iface != "IFloat") return typeError(n, func, "IFloat");
    if (v < n->dmin || v > n->dmax) return fail(R_INVALID_PARAMETER, func, "value %g of '%s' is outside %g..%g", v, n->name.c_str(), n->dmin, n->dmax);
    return commit(n, [n, v] { if (n->storeD) n->storeD(v); else n->d = v; });
}

static int getString(Node *n, std::string *v, const char *func)
{
    int rc = readable(n, func);
    if (rc) return rc;
    if (n->iface == "IString") *v = n->liveS ? n->liveS() : n->s;
    else if (n->iface == "IEnumeration") *v = entryOf(n)->name;
    else return typeError(n, func, "IString");
    return R_SUCCESS;
}

static int setString(Node *n, const std::string &v, const char *func)
{
    int rc = writable(n, func);
    if (rc) return rc;
    if (n->iface == "IString") {
        if (n->maxLen && (int64_t)v.size() > n->maxLen) return fail(R_INVALID_PARAMETER, func, "'%s' holds at most %lld characters", n->name.c_str(), (long long)n->maxLen);
        return commit(n, [n, v] { n->s = v; });
    }
    if (n->iface == "IEnumeration") {
        for (size_t k = 0; k < n->entries.size(); k++)
            if (n->entries[k]->name == v) return commit(n, [n, k] { n->cur = k; });
        return fail(R_INVALID_PARAMETER, func, "'%s' has no entry '%s'", n->name.c_str(), v.c_str());
    }
    return typeError(n, func, "IString");
}

static int getBool(Node *n, bool *v, const char *func)
{
    int rc = readable(n, func);
    if (rc) return rc;
    if (n->iface != "IBoolean") return typeError(n, func, "IBoolean");
    *v = n->i != 0;
    return R_SUCCESS;
}

static int setBool(Node *n, bool v, const char *func)
{
    int rc = writable(n, func);
    if (rc) return rc;
    if (n->iface != "IBoolean") return typeError(n, func, "IBoolean");
    return commit(n, [n, v] { n->i = v; });
}

EXPORT int BGAPI2_Node_getInt(void *h, int64_t *v) { NODE(n, h); return getInt(n, v, __func__); }
EXPORT int BGAPI2_Node_setInt(void *h, int64_t v) { NODE(n, h); return setInt(n, v, __func__); }
EXPORT int BGAPI2_Node_getDouble(void *h, double *v) { NODE(n, h); return getDouble(n, v, __func__); }
EXPORT int BGAPI2_Node_setDouble(void *h, double v) { NODE(n, h); return setDouble(n, v, __func__); }
EXPORT int BGAPI2_Node_getBool(void *h, BOOL4 *v) { NODE(n, h); bool b = false; int rc = getBool(n, &b, __func__); if (!rc) *v = b; return rc; }
EXPORT int BGAPI2_Node_setBool(void *h, BOOL4 v) { NODE(n, h); return setBool(n, v != 0, __func__); }
EXPORT int BGAPI2_Node_setString(void *h, const char *v) { NODE(n, h); return setString(n, str(v), __func__); }

EXPORT int BGAPI2_Node_getString(void *h, char *buf, uint64_t *size)
{
    NODE(n, h);
    std::string v;
    int rc = getString(n, &v, __func__);
    if (rc) return rc;
    PUT(v);
}

/* The value as text, whatever the node's interface. */
EXPORT int BGAPI2_Node_getValue(void *h, char *buf, uint64_t *size)
{
    NODE(n, h);
    std::string v;
    int rc = R_SUCCESS;
    if (n->iface == "IFloat") { double x = 0; rc = getDouble(n, &x, __func__); char b[64]; snprintf(b, sizeof b, "%g", x); v = b; }
    else if (n->iface == "IBoolean") { bool x = false; rc = getBool(n, &x, __func__); v = x ? "true" : "false"; }
    else if (n->iface == "IInteger" || n->iface == "IEnumEntry") { int64_t x = 0; rc = getInt(n, &x, __func__); v = std::to_string(x); }
    else if (n->iface == "IString" || n->iface == "IEnumeration") rc = getString(n, &v, __func__);
    else if (n->iface == "IRegister") { char b[4]; for (uint8_t c : n->reg) { snprintf(b, sizeof b, "%02X", c); v += b; } }
    if (rc) return rc;
    PUT(v);
}

EXPORT int BGAPI2_Node_setValue(void *h, const char *value)
{
    NODE(n, h);
    std::string v = str(value);
    char *end = nullptr;
    if (n->iface == "IFloat") { double x = strtod(v.c_str(), &end); if (end == v.c_str() || *end) return FAIL(R_INVALID_PARAMETER, "'%s' is not a number", v.c_str()); return setDouble(n, x, __func__); }
    if (n->iface == "IInteger") { long long x = strtoll(v.c_str(), &end, 0); if (end == v.c_str() || *end) return FAIL(R_INVALID_PARAMETER, "'%s' is not an integer", v.c_str()); return setInt(n, x, __func__); }
    if (n->iface == "IBoolean") {
        if (v == "true" || v == "1") return setBool(n, true, __func__);
        if (v == "false" || v == "0") return setBool(n, false, __func__);
        return FAIL(R_INVALID_PARAMETER, "'%s' is not a boolean", v.c_str());
    }
    if (n->iface == "IString" || n->iface == "IEnumeration") return setString(n, v, __func__);
    return typeError(n, __func__, "a value node");
}

#define INTRANGE(fn, field) EXPORT int BGAPI2_Node_##fn(void *h, int64_t *v) { NODE(n, h); \
    if (n->iface != "IInteger") { return typeError(n, __func__, "IInteger"); } *v = n->field; return R_SUCCESS; }
INTRANGE(getIntMin, imin)
INTRANGE(getIntMax, imax)
INTRANGE(getIntInc, iinc)

#define DBLRANGE(fn, field) EXPORT int BGAPI2_Node_##fn(void *h, double *v) { NODE(n, h); \
    if (n->iface != "IFloat") { return typeError(n, __func__, "IFloat"); } *v = n->field; return R_SUCCESS; }
DBLRANGE(getDoubleMin, dmin)
DBLRANGE(getDoubleMax, dmax)

EXPORT int BGAPI2_Node_getDoubleInc(void *h, double *v)
{
    NODE(n, h);
    if (n->iface != "IFloat") return typeError(n, __func__, "IFloat");
    return FAIL(R_NOT_AVAILABLE, "'%s' has no increment", n->name.c_str());
}

EXPORT int BGAPI2_Node_getDoublePrecision(void *h, int64_t *v)
{
    NODE(n, h);
    if (n->iface != "IFloat") return typeError(n, __func__, "IFloat");
    *v = 2;
    return R_SUCCESS;
}

EXPORT int BGAPI2_Node_getMaxStringLength(void *h, int64_t *v)
{
    NODE(n, h);
    if (n->iface != "IString") return typeError(n, __func__, "IString");
    *v = n->maxLen ? n->maxLen : 256;
    return R_SUCCESS;
}

EXPORT int BGAPI2_Node_getLength(void *h, int64_t *v) { NODE(n, h); if (n->iface != "IRegister") return typeError(n, __func__, "IRegister"); *v = (int64_t)n->reg.size(); return R_SUCCESS; }
EXPORT int BGAPI2_Node_getAddress(void *h, int64_t *v) { NODE(n, h); if (n->iface != "IRegister") return typeError(n, __func__, "IRegister"); *v = n->address; return R_SUCCESS; }

EXPORT int BGAPI2_Node_get(void *h, void *data, uint64_t len)
{
    NODE(n, h);
    if (n->iface != "IRegister") return typeError(n, __func__, "IRegister");
    int rc = readable(n, __func__);
    if (rc) return rc;
    if (!data || len > n->reg.size()) return FAIL(R_INVALID_PARAMETER, "register '%s' holds %zu bytes, %llu asked", n->name.c_str(), n->reg.size(), (unsigned long long)len);
    memcpy(data, n->reg.data(), len);
    return R_SUCCESS;
}

EXPORT int BGAPI2_Node_set(void *h, void *data, uint64_t len)
{
    NODE(n, h);
    if (n->iface != "IRegister") return typeError(n, __func__, "IRegister");
    int rc = writable(n, __func__);
    if (rc) return rc;
    if (!data || len > n->reg.size()) return FAIL(R_INVALID_PARAMETER, "register '%s' holds %zu bytes, %llu given", n->name.c_str(), n->reg.size(), (unsigned long long)len);
    std::vector<uint8_t> bytes((uint8_t *)data, (uint8_t *)data + len);
    return commit(n, [n, bytes] { std::copy(bytes.begin(), bytes.end(), n->reg.begin()); });
}

/* ------------------------------------------------------------------------------------------------
 * Data streams and buffers
 * ----------------------------------------------------------------------------------------------*/
static uint64_t monotonicNs()
{
    timespec ts; clock_gettime(CLOCK_MONOTONIC, &ts);
    return (uint64_t)ts.tv_sec * 1000000000ull + (uint64_t)ts.tv_nsec;
}

static uint64_t payloadSize(Device *d) { return (uint64_t)(d->width->i * d->height->i * bytesPerPixel(entryOf(d->pixelFormat)->name)); }

static void fillFrame(DataStream *ds, Buffer *b)
{
    Device *d = ds->dev;
    uint64_t w = (uint64_t)d->width->i, h = (uint64_t)d->height->i, fid = ds->frameCounter;
    std::string fmt = entryOf(d->pixelFormat)->name;
    int bpp = bytesPerPixel(fmt);
    uint64_t need = w * h * bpp, n = std::min(need, b->memSize);
    bool mirror = d->reverseX->i != 0;
    for (uint64_t k = 0; k < n; k++) {
        uint64_t px = k / bpp, y = px / w, x = px % w, c = k % bpp;
        uint64_t xx = mirror ? w - 1 - x : x;
        uint8_t v;
        if (bpp == 1) v = (uint8_t)(xx + y + fid);
        else {
            uint8_t rgb[3] = {(uint8_t)xx, (uint8_t)y, (uint8_t)fid};
            v = fmt == "RGB8" ? rgb[c] : rgb[2 - c];
        }
        b->mem[k] = v;
    }
    b->width = w; b->height = h; b->pixelFormat = fmt; b->frameId = fid; b->timestamp = monotonicNs();
    b->sizeFilled = n; b->deliveredHeight = n / (w * bpp); b->incomplete = n < need;
    b->newData = true; b->imagePresent = true;
}

static bool frameDue(DataStream *ds)
{
    Device *d = ds->dev;
    return ds->open && ds->grabbing && d->acquisitionStarted && (entryOf(d->triggerMode)->name == "Off" || ds->triggers > 0);
}

static void deliverFrame(DataStream *ds)
{
    Device *d = ds->dev;
    if (entryOf(d->triggerMode)->name == "On") ds->triggers--;
    ds->started++;
    if (ds->input.empty()) {
        ds->underrun++;
        traceLine("WARNING", "stream '" + ds->id + "' of device '" + d->id + "': no buffer queued, frame " + std::to_string(ds->frameCounter) + " lost");
    } else {
        Buffer *b = ds->input.front();
        ds->input.pop_front();
        fillFrame(ds, b);
        b->state = B_OUTPUT;
        ds->output.push_back(b);
        ds->delivered++;
        if (d->registered.count(EV_DEVICE)) {
            EventData e;
            e.id = "9001"; e.name = "ExposureEnd"; e.timestamp = b->timestamp;
            d->queues[EV_DEVICE].push_back(e);
        }
        if (ds->remaining != UINT64_MAX && --ds->remaining == 0) {
            ds->grabbing = false;
            info("stream '%s' of device '%s' delivered its frames and stopped", ds->id.c_str(), d->id.c_str());
        }
    }
    ds->frameCounter++;
    g_cv.notify_all();
}

/* One thread a stream open: a frame every frame period while the stream and the camera acquire. */
static void acquisitionThread(DataStream *ds, long generation)
{
    Lock lk(g_mtx);
    while (ds->generation == generation) {
        if (!frameDue(ds)) { g_cv.wait(lk); continue; }
        auto period = std::chrono::microseconds((int64_t)std::max(1000.0, ds->dev->exposure->d));
        g_cv.wait_until(lk, std::chrono::steady_clock::now() + period, [&] { return ds->generation != generation || !frameDue(ds); });
        if (ds->generation == generation && frameDue(ds)) deliverFrame(ds);
    }
}

static void buildStreamNodes(DataStream *ds)
{
    ds->map = new NodeMap();
    infoS(ds->map, "StreamID", [ds] { return ds->id; });
    infoS(ds->map, "StreamType", [] { return std::string(TLTYPE); });
    infoI(ds->map, "StreamAnnouncedBufferCount", [ds] { return (int64_t)ds->announced.size(); });
    infoI(ds->map, "StreamInputBufferCount", [ds] { return (int64_t)ds->input.size(); });
    infoI(ds->map, "StreamOutputBufferCount", [ds] { return (int64_t)ds->output.size(); });
    infoI(ds->map, "StreamDeliveredFrameCount", [ds] { return (int64_t)ds->delivered; });
    infoI(ds->map, "StreamStartedFrameCount", [ds] { return (int64_t)ds->started; });
    infoI(ds->map, "StreamLostFrameCount", [ds] { return (int64_t)ds->underrun; });
    infoI(ds->map, "PayloadSize", [ds] { return (int64_t)payloadSize(ds->dev); });
}

EXPORT int BGAPI2_Device_GetNumDataStreams(void *h, uint32_t *n) { Lock lk(g_mtx); GET(Device, d, h); *n = 1; return R_SUCCESS; }

EXPORT int BGAPI2_Device_GetDataStreamID(void *h, uint32_t index, char *buf, uint64_t *size)
{
    Lock lk(g_mtx);
    GET(Device, d, h);
    if (index != 0) return FAIL(R_INVALID_PARAMETER, "data stream index %u out of range", index);
    PUT(d->stream->id);
}

EXPORT int BGAPI2_Device_OpenDataStream(void *h, const char *id, void **out)
{
    Lock lk(g_mtx);
    OPEN_DEVICE(d, h);
    DataStream *ds = d->stream;
    if (str(id) != ds->id) return FAIL(R_INVALID_PARAMETER, "no data stream '%s'", str(id).c_str());
    if (ds->open) return FAIL(R_RESOURCE_IN_USE, "data stream '%s' is already open", ds->id.c_str());
    if (!ds->map) buildStreamNodes(ds);
    ds->open = true;
    std::thread(acquisitionThread, ds, ++ds->generation).detach();
    *out = ds;
    info("data stream '%s' of device '%s' opened", ds->id.c_str(), d->id.c_str());
    return R_SUCCESS;
}

static void unannounce(Buffer *b)
{
    DataStream *ds = b->ds;
    if (!ds) return;
    ds->announced.erase(std::remove(ds->announced.begin(), ds->announced.end(), b), ds->announced.end());
    ds->input.erase(std::remove(ds->input.begin(), ds->input.end(), b), ds->input.end());
    ds->output.erase(std::remove(ds->output.begin(), ds->output.end(), b), ds->output.end());
    b->ds = nullptr; b->state = B_IDLE;
    if (b->owned) { free(b->mem); b->mem = nullptr; b->memSize = 0; }
}

static void closeStream(DataStream *ds)
{
    if (ds->open) info("data stream '%s' of device '%s' closed", ds->id.c_str(), ds->dev->id.c_str());
    ds->open = false; ds->grabbing = false; ds->generation++;
    while (!ds->announced.empty()) unannounce(ds->announced.front());
    ds->registered.clear(); ds->queues.clear();
    g_cv.notify_all();
}

EXPORT int BGAPI2_Device_CloseDataStream(void *hd, void *hs)
{
    Lock lk(g_mtx);
    GET(Device, d, hd);
    GET(DataStream, ds, hs);
    if (ds->dev != d) return FAIL(R_INVALID_PARAMETER, "data stream does not belong to this device");
    if (!ds->open) return FAIL(R_NOT_INITIALIZED, "data stream '%s' is not open", ds->id.c_str());
    closeStream(ds);
    return R_SUCCESS;
}

#define OPEN_STREAM(ds, h) GET(DataStream, ds, h); \
    if (!ds->open) return FAIL(R_NOT_INITIALIZED, "data stream '%s' is not open", ds->id.c_str())

EXPORT int BGAPI2_DataStream_GetNodeMap(void *h, void **map) { Lock lk(g_mtx); OPEN_STREAM(ds, h); *map = ds->map; return R_SUCCESS; }
EXPORT int BGAPI2_DataStream_GetNodeMapFlat(void *h, void **map) { Lock lk(g_mtx); OPEN_STREAM(ds, h); *map = ds->map; return R_SUCCESS; }
EXPORT int BGAPI2_DataStream_GetNode(void *h, const char *name, void **out)
{
    Lock lk(g_mtx);
    OPEN_STREAM(ds, h);
    return nodeByName(ds->map, name, out, __func__);
}
EXPORT int BGAPI2_DataStream_GetPayloadSize(void *h, uint64_t *v) { Lock lk(g_mtx); OPEN_STREAM(ds, h); *v = payloadSize(ds->dev); return R_SUCCESS; }
EXPORT int BGAPI2_DataStream_GetIsGrabbing(void *h, BOOL4 *v) { Lock lk(g_mtx); OPEN_STREAM(ds, h); *v = ds->grabbing; return R_SUCCESS; }
EXPORT int BGAPI2_DataStream_GetDefinesPayloadSize(void *h, BOOL4 *v) { Lock lk(g_mtx); OPEN_STREAM(ds, h); *v = 1; return R_SUCCESS; }
EXPORT int BGAPI2_DataStream_GetTLType(void *h, char *buf, uint64_t *size) { Lock lk(g_mtx); OPEN_STREAM(ds, h); PUT(TLTYPE); }
EXPORT int BGAPI2_DataStream_GetNumDelivered(void *h, uint64_t *v) { Lock lk(g_mtx); OPEN_STREAM(ds, h); *v = ds->delivered; return R_SUCCESS; }
EXPORT int BGAPI2_DataStream_GetNumUnderrun(void *h, uint64_t *v) { Lock lk(g_mtx); OPEN_STREAM(ds, h); *v = ds->underrun; return R_SUCCESS; }
EXPORT int BGAPI2_DataStream_GetNumAnnounced(void *h, uint64_t *v) { Lock lk(g_mtx); OPEN_STREAM(ds, h); *v = ds->announced.size(); return R_SUCCESS; }
EXPORT int BGAPI2_DataStream_GetNumQueued(void *h, uint64_t *v) { Lock lk(g_mtx); OPEN_STREAM(ds, h); *v = ds->input.size(); return R_SUCCESS; }
EXPORT int BGAPI2_DataStream_GetNumAwaitDelivery(void *h, uint64_t *v) { Lock lk(g_mtx); OPEN_STREAM(ds, h); *v = ds->output.size(); return R_SUCCESS; }
EXPORT int BGAPI2_DataStream_GetNumStarted(void *h, uint64_t *v) { Lock lk(g_mtx); OPEN_STREAM(ds, h); *v = ds->started; return R_SUCCESS; }

static int startAcquisition(void *h, uint64_t n, const char *func)
{
    DataStream *ds = look<DataStream>(h, K_STREAM, func);
    if (!ds) return R_INVALID_HANDLE;
    if (!ds->open) return fail(R_NOT_INITIALIZED, func, "data stream '%s' is not open", ds->id.c_str());
    if (ds->grabbing) return fail(R_RESOURCE_IN_USE, func, "data stream '%s' is already acquiring", ds->id.c_str());
    if (n == 0) return fail(R_INVALID_PARAMETER, func, "zero frames to acquire");
    ds->grabbing = true; ds->remaining = n; ds->triggers = 0;
    info("data stream '%s' of device '%s' started acquisition", ds->id.c_str(), ds->dev->id.c_str());
    g_cv.notify_all();
    return R_SUCCESS;
}
EXPORT int BGAPI2_DataStream_StartAcquisition(void *h, uint64_t n) { Lock lk(g_mtx); return startAcquisition(h, n, __func__); }
EXPORT int BGAPI2_DataStream_StartAcquisitionContinuous(void *h) { Lock lk(g_mtx); return startAcquisition(h, UINT64_MAX, __func__); }

static int stopAcquisition(void *h, const char *how, const char *func)
{
    DataStream *ds = look<DataStream>(h, K_STREAM, func);
    if (!ds) return R_INVALID_HANDLE;
    if (!ds->open) return fail(R_NOT_INITIALIZED, func, "data stream '%s' is not open", ds->id.c_str());
    if (ds->grabbing) info("data stream '%s' of device '%s' %s acquisition", ds->id.c_str(), ds->dev->id.c_str(), how);
    ds->grabbing = false;
    g_cv.notify_all();
    return R_SUCCESS;
}
EXPORT int BGAPI2_DataStream_StopAcquisition(void *h) { Lock lk(g_mtx); return stopAcquisition(h, "stopped", __func__); }
EXPORT int BGAPI2_DataStream_AbortAcquisition(void *h) { Lock lk(g_mtx); return stopAcquisition(h, "aborted", __func__); }

static void buildBufferNodes(Buffer *b)
{
    b->map = new NodeMap();
    infoI(b->map, "BufferFrameID", [b] { return (int64_t)b->frameId; });
    infoI(b->map, "BufferWidth", [b] { return (int64_t)b->width; });
    infoI(b->map, "BufferHeight", [b] { return (int64_t)b->height; });
    infoS(b->map, "BufferPixelFormat", [b] { return b->pixelFormat; });
    infoI(b->map, "BufferSizeFilled", [b] { return (int64_t)b->sizeFilled; });
    infoI(b->map, "BufferTimestamp", [b] { return (int64_t)b->timestamp; });
    infoI(b->map, "BufferSize", [b] { return (int64_t)b->memSize; });
    b->chunk = new NodeMap();
}

static Buffer *newBuffer()
{
    Buffer *b = new Buffer();
    buildBufferNodes(b);
    return b;
}

EXPORT int BGAPI2_CreateBuffer(void **out)
{
    Lock lk(g_mtx);
    *out = newBuffer();
    return R_SUCCESS;
}

EXPORT int BGAPI2_CreateBufferWithExternalMemory(void **out, void *mem, uint64_t size, void *priv)
{
    Lock lk(g_mtx);
    if (!mem || size == 0) return FAIL(R_INVALID_PARAMETER, "external memory is null or empty");
    Buffer *b = newBuffer();
    b->owned = false; b->mem = (uint8_t *)mem; b->memSize = size; b->userPtr = priv;
    *out = b;
    return R_SUCCESS;
}

EXPORT int BGAPI2_DeleteBuffer(void *h, void **user)
{
    Lock lk(g_mtx);
    GET(Buffer, b, h);
    unannounce(b);
    if (user) *user = b->userPtr;
    kill(b);
    return R_SUCCESS;
}

EXPORT int BGAPI2_DataStream_AnnounceBuffer(void *hs, void *hb)
{
    Lock lk(g_mtx);
    OPEN_STREAM(ds, hs);
    GET(Buffer, b, hb);
    if (b->ds) return FAIL(R_RESOURCE_IN_USE, "buffer is already announced");
    if (b->owned) {
        b->memSize = payloadSize(ds->dev);
        b->mem = (uint8_t *)calloc(1, b->memSize);
    }
    b->ds = ds; b->state = B_IDLE;
    ds->announced.push_back(b);
    return R_SUCCESS;
}

static Buffer *announcedBuffer(DataStream *ds, void *hb, const char *func)
{
    Buffer *b = look<Buffer>(hb, K_BUFFER, func);
    if (b && b->ds != ds) { fail(R_INVALID_BUFFER, func, "buffer is not announced to data stream '%s'", ds->id.c_str()); return nullptr; }
    return b;
}

EXPORT int BGAPI2_DataStream_QueueBuffer(void *hs, void *hb)
{
    Lock lk(g_mtx);
    OPEN_STREAM(ds, hs);
    Buffer *b = announcedBuffer(ds, hb, __func__);
    if (!b) return t_errCode;
    if (b->state != B_IDLE) return FAIL(R_RESOURCE_IN_USE, "buffer is already queued");
    b->state = B_INPUT; b->newData = false;
    ds->input.push_back(b);
    g_cv.notify_all();
    return R_SUCCESS;
}

EXPORT int BGAPI2_DataStream_RevokeBuffer(void *hs, void *hb, void **priv)
{
    Lock lk(g_mtx);
    OPEN_STREAM(ds, hs);
    Buffer *b = announcedBuffer(ds, hb, __func__);
    if (!b) return t_errCode;
    if (b->state != B_IDLE) return FAIL(R_RESOURCE_IN_USE, "buffer is queued or awaiting delivery");
    unannounce(b);
    if (priv) *priv = b->userPtr;
    return R_SUCCESS;
}

static void toInput(DataStream *ds, Buffer *b) { b->state = B_INPUT; ds->input.push_back(b); }

EXPORT int BGAPI2_DataStream_FlushInputToOutputQueue(void *h)
{
    Lock lk(g_mtx);
    OPEN_STREAM(ds, h);
    for (Buffer *b : ds->input) { b->state = B_OUTPUT; b->newData = false; ds->output.push_back(b); }
    ds->input.clear();
    g_cv.notify_all();
    return R_SUCCESS;
}

EXPORT int BGAPI2_DataStream_FlushAllToInputQueue(void *h)
{
    Lock lk(g_mtx);
    OPEN_STREAM(ds, h);
    ds->input.clear(); ds->output.clear();
    for (Buffer *b : ds->announced) toInput(ds, b);
    g_cv.notify_all();
    return R_SUCCESS;
}

EXPORT int BGAPI2_DataStream_FlushUnqueuedToInputQueue(void *h)
{
    Lock lk(g_mtx);
    OPEN_STREAM(ds, h);
    for (Buffer *b : ds->announced) if (b->state == B_IDLE) toInput(ds, b);
    g_cv.notify_all();
    return R_SUCCESS;
}

EXPORT int BGAPI2_DataStream_DiscardOutputBuffers(void *h)
{
    Lock lk(g_mtx);
    OPEN_STREAM(ds, h);
    for (Buffer *b : ds->output) b->state = B_IDLE;
    ds->output.clear();
    return R_SUCCESS;
}

EXPORT int BGAPI2_DataStream_DiscardAllBuffers(void *h)
{
    Lock lk(g_mtx);
    OPEN_STREAM(ds, h);
    for (Buffer *b : ds->announced) b->state = B_IDLE;
    ds->input.clear(); ds->output.clear();
    return R_SUCCESS;
}

EXPORT int BGAPI2_DataStream_GetFilledBuffer(void *h, void **out, uint64_t timeout)
{
    Lock lk(g_mtx);
    *out = nullptr;
    OPEN_STREAM(ds, h);
    int rc = waitFor(lk, ds, timeout, __func__, [ds] { return !ds->output.empty(); });
    if (rc) return rc;
    Buffer *b = ds->output.front();
    ds->output.pop_front();
    b->state = B_IDLE;
    *out = b;
    return R_SUCCESS;
}

EXPORT int BGAPI2_DataStream_CancelGetFilledBuffer(void *h) { Lock lk(g_mtx); OPEN_STREAM(ds, h); cancelWait(ds); return R_SUCCESS; }

#define BUF_U64(fn, expr) EXPORT int BGAPI2_Buffer_##fn(void *h, uint64_t *v) { Lock lk(g_mtx); GET(Buffer, b, h); *v = (expr); return R_SUCCESS; }
BUF_U64(GetMemSize, b->memSize)
BUF_U64(GetTimestamp, b->timestamp)
BUF_U64(GetSizeFilled, b->sizeFilled)
BUF_U64(GetWidth, b->width)
BUF_U64(GetHeight, b->height)
BUF_U64(GetXOffset, 0)
BUF_U64(GetYOffset, 0)
BUF_U64(GetXPadding, 0)
BUF_U64(GetYPadding, 0)
BUF_U64(GetFrameID, b->frameId)
BUF_U64(GetImageOffset, 0)
BUF_U64(GetDeliveredImageHeight, b->deliveredHeight)
BUF_U64(GetDeliveredChunkPayloadSize, 0)
BUF_U64(GetChunkLayoutID, 0)

#define BUF_BOOL(fn, expr) EXPORT int BGAPI2_Buffer_##fn(void *h, BOOL4 *v) { Lock lk(g_mtx); GET(Buffer, b, h); *v = (expr); return R_SUCCESS; }
BUF_BOOL(GetNewData, b->newData)
BUF_BOOL(GetIsQueued, b->state == B_INPUT)
BUF_BOOL(GetIsAcquiring, b->ds && b->ds->grabbing && b->state == B_INPUT)
BUF_BOOL(GetIsIncomplete, b->incomplete)
BUF_BOOL(GetImagePresent, b->imagePresent)

#define BUF_STR(fn, expr) EXPORT int BGAPI2_Buffer_##fn(void *h, char *buf, uint64_t *size) { Lock lk(g_mtx); GET(Buffer, b, h); PUT(expr); }
BUF_STR(GetTLType, TLTYPE)
BUF_STR(GetPayloadType, "Image")
BUF_STR(GetPixelFormat, b->pixelFormat)
BUF_STR(GetFileName, "")

EXPORT int BGAPI2_Buffer_GetMemPtr(void *h, void **v) { Lock lk(g_mtx); GET(Buffer, b, h); *v = b->mem; return R_SUCCESS; }
EXPORT int BGAPI2_Buffer_GetUserPtr(void *h, void **v) { Lock lk(g_mtx); GET(Buffer, b, h); *v = b->userPtr; return R_SUCCESS; }
EXPORT int BGAPI2_Buffer_GetNodeMap(void *h, void **map) { Lock lk(g_mtx); GET(Buffer, b, h); *map = b->map; return R_SUCCESS; }
EXPORT int BGAPI2_Buffer_GetNodeMapFlat(void *h, void **map) { Lock lk(g_mtx); GET(Buffer, b, h); *map = b->map; return R_SUCCESS; }
EXPORT int BGAPI2_Buffer_GetChunkNodeMapFlat(void *h, void **map) { Lock lk(g_mtx); GET(Buffer, b, h); *map = b->chunk; return R_SUCCESS; }
EXPORT int BGAPI2_Buffer_GetNode(void *h, const char *name, void **out)
{
    Lock lk(g_mtx);
    GET(Buffer, b, h);
    return nodeByName(b->map, name, out, __func__);
}

/* ------------------------------------------------------------------------------------------------
 * Events
 * ----------------------------------------------------------------------------------------------*/
static Module *moduleOf(void *h, const char *func)
{
    if (h && g_live.count(h)) {
        int k = static_cast<Obj *>(h)->kind;
        if (k == K_SYSTEM || k == K_IFACE || k == K_DEVICE || k == K_STREAM || k == K_BUFFER) return static_cast<Module *>(h);
    }
    fail(R_INVALID_HANDLE, func, "invalid module handle %p", h);
    return nullptr;
}

static std::map<std::string, std::string> camerasOf(Interface *i)
{
    std::map<std::string, std::string> m;
    for (auto &c : readCameras(i->sys->path)) m[c.serial] = deviceIdOf(c.serial);
    return m;
}

/* Compares the producer file with what PnP saw last and queues an event for each change. */
static void pollPnP(Interface *i)
{
    if (!i->registered.count(EV_PNP)) return;
    auto now = camerasOf(i);
    for (auto &c : now)
        if (!i->pnpKnown.count(c.first)) { EventData e; e.id = c.second; e.serial = c.first; e.pnpType = 1; i->queues[EV_PNP].push_back(e); }
    for (auto &c : i->pnpKnown)
        if (!now.count(c.first)) { EventData e; e.id = c.second; e.serial = c.first; e.pnpType = 0; i->queues[EV_PNP].push_back(e); }
    i->pnpKnown = now;
}

EXPORT int BGAPI2_RegisterEvent(void *h, int type, void **event, void *mode)
{
    Lock lk(g_mtx);
    Module *m = moduleOf(h, __func__);
    if (!m) return R_INVALID_HANDLE;
    if (!m->open) return FAIL(R_NOT_INITIALIZED, "module is not open");
    bool ok = type >= 1000 || (type == EV_NEW_BUFFER && m->kind == K_STREAM) || (type == EV_DEVICE && m->kind == K_DEVICE);
    if (!ok) return FAIL(R_INVALID_PARAMETER, "event type %d is not offered by this module", type);
    if (type == EV_PNP && m->kind == K_IFACE && !m->registered.count(EV_PNP)) static_cast<Interface *>(m)->pnpKnown = camerasOf(static_cast<Interface *>(m));
    m->registered.insert(type);
    if (event) *event = m;
    return R_SUCCESS;
}

EXPORT int BGAPI2_UnregisterEvent(void *h, int type)
{
    Lock lk(g_mtx);
    Module *m = moduleOf(h, __func__);
    if (!m) return R_INVALID_HANDLE;
    if (!m->open) return FAIL(R_NOT_INITIALIZED, "module is not open");
    m->registered.erase(type);
    m->queues.erase(type);
    return R_SUCCESS;
}

EXPORT int BGAPI2_CreateEvent(int type, void **out)
{
    Lock lk(g_mtx);
    if (!out) return FAIL(R_INVALID_PARAMETER, "handle pointer is null");
    *out = new Event(type);
    return R_SUCCESS;
}

EXPORT int BGAPI2_ReleaseEvent(int type, void **h)
{
    Lock lk(g_mtx);
    if (!h) return FAIL(R_INVALID_PARAMETER, "handle pointer is null");
    GET(Event, e, *h);
    kill(e);
    *h = nullptr;
    return R_SUCCESS;
}

EXPORT int BGAPI2_GetCurrentEvent(void *h, void *he, uint64_t timeout)
{
    Lock lk(g_mtx);
    Module *m = moduleOf(h, __func__);
    if (!m) return R_INVALID_HANDLE;
    GET(Event, e, he);
    if (!m->open) return FAIL(R_NOT_INITIALIZED, "module is not open");
    if (!m->registered.count(e->type)) return FAIL(R_NOT_INITIALIZED, "event type %d is not registered", e->type);
    std::function<void()> poll;
    if (m->kind == K_IFACE) poll = [m] { pollPnP(static_cast<Interface *>(m)); };
    int type = e->type;
    int rc = waitFor(lk, m, timeout, __func__, [m, type] { return !m->queues[type].empty(); }, poll);
    if (rc) return rc;
    e->data = m->queues[type].front();
    e->filled = true;
    m->queues[type].pop_front();
    return R_SUCCESS;
}

EXPORT int BGAPI2_Device_CancelGetDeviceEvent(void *h) { Lock lk(g_mtx); OPEN_DEVICE(d, h); cancelWait(d); return R_SUCCESS; }
EXPORT int BGAPI2_Interface_CancelGetPnPEvent(void *h) { Lock lk(g_mtx); OPEN_IFACE(i, h); cancelWait(i); return R_SUCCESS; }

static int eventStr(void *h, std::string EventData::*field, char *buf, uint64_t *size, const char *func)
{
    Event *e = look<Event>(h, K_EVENT, func);
    if (!e) return R_INVALID_HANDLE;
    if (!e->filled) return fail(R_NOT_AVAILABLE, func, "the event holds no data yet");
    return putStr(e->data.*field, buf, size, func);
}
EXPORT int BGAPI2_PnPEvent_GetId(void *h, char *buf, uint64_t *size) { Lock lk(g_mtx); return eventStr(h, &EventData::id, buf, size, __func__); }
EXPORT int BGAPI2_PnPEvent_GetSerialNumber(void *h, char *buf, uint64_t *size) { Lock lk(g_mtx); return eventStr(h, &EventData::serial, buf, size, __func__); }
EXPORT int BGAPI2_DeviceEvent_GetId(void *h, char *buf, uint64_t *size) { Lock lk(g_mtx); return eventStr(h, &EventData::id, buf, size, __func__); }
EXPORT int BGAPI2_DeviceEvent_GetName(void *h, char *buf, uint64_t *size) { Lock lk(g_mtx); return eventStr(h, &EventData::name, buf, size, __func__); }
EXPORT int BGAPI2_PnPEvent_GetPnPType(void *h, uint64_t *v) { Lock lk(g_mtx); GET(Event, e, h); *v = e->data.pnpType; return R_SUCCESS; }
EXPORT int BGAPI2_DeviceEvent_GetTimeStamp(void *h, uint64_t *v) { Lock lk(g_mtx); GET(Event, e, h); *v = e->data.timestamp; return R_SUCCESS; }

/* ------------------------------------------------------------------------------------------------
 * Image processor and images
 * ----------------------------------------------------------------------------------------------*/
EXPORT int bgapi2_LoadImgProcessor(void **out)
{
    Lock lk(g_mtx);
    ImgProc *p = new ImgProc();
    p->map = new NodeMap();
    infoS(p->map, "ImageProcessorVersion", [] { return std::string("1.0"); });
    infoS(p->map, "PixelFormats", [] { return std::string("Mono8 RGB8 BGR8"); });
    *out = p;
    info("image processor loaded");
    return R_SUCCESS;
}

EXPORT int bgapi2_UnloadImgProcessor(void *h) { Lock lk(g_mtx); GET(ImgProc, p, h); kill(p); info("image processor unloaded"); return R_SUCCESS; }
EXPORT int BGAPI2_ImageProcessor_GetVersion(void *h, char *buf, uint64_t *size) { Lock lk(g_mtx); GET(ImgProc, p, h); PUT("1.0"); }
EXPORT int BGAPI2_ImageProcessor_GetNodeMap(void *h, void **map) { Lock lk(g_mtx); GET(ImgProc, p, h); *map = p->map; return R_SUCCESS; }
EXPORT int BGAPI2_ImageProcessor_GetNodeMapFlat(void *h, void **map) { Lock lk(g_mtx); GET(ImgProc, p, h); *map = p->map; return R_SUCCESS; }

static Image *newImage(uint32_t w, uint32_t h, const std::string &fmt)
{
    Image *img = new Image();
    img->width = w; img->height = h; img->format = fmt;
    img->map = new NodeMap();
    infoI(img->map, "Width", [img] { return (int64_t)img->width; });
    infoI(img->map, "Height", [img] { return (int64_t)img->height; });
    infoS(img->map, "PixelFormat", [img] { return img->format; });
    return img;
}

EXPORT int BGAPI2_ImageProcessor_CreateImage(void *h, uint32_t w, uint32_t ht, const char *format, void *mem, uint64_t size, void **out)
{
    Lock lk(g_mtx);
    GET(ImgProc, p, h);
    std::string fmt = str(format);
    int bpp = bytesPerPixel(fmt);
    if (!bpp) return FAIL(R_INVALID_PARAMETER, "unknown pixel format '%s'", fmt.c_str());
    if (!mem || w == 0 || ht == 0 || size < (uint64_t)w * ht * bpp)
        return FAIL(R_INVALID_PARAMETER, "%llu bytes do not hold a %ux%u %s image", (unsigned long long)size, w, ht, fmt.c_str());
    Image *img = newImage(w, ht, fmt);
    img->mem = (uint8_t *)mem;
    *out = img;
    return R_SUCCESS;
}

EXPORT int BGAPI2_Image_TransformImage(void *h, const char *format, void **out)
{
    Lock lk(g_mtx);
    GET(Image, src, h);
    std::string fmt = str(format);
    int bpp = bytesPerPixel(fmt), sbpp = bytesPerPixel(src->format);
    if (!bpp) return FAIL(R_INVALID_PARAMETER, "unknown pixel format '%s'", fmt.c_str());
    Image *img = newImage(src->width, src->height, fmt);
    size_t n = (size_t)src->width * src->height;
    img->own.resize(n * bpp);
    img->mem = img->own.data();
    for (size_t k = 0; k < n; k++) {
        const uint8_t *s = src->mem + k * sbpp;
        uint8_t r, g, b;
        if (sbpp == 1) r = g = b = s[0];
        else if (src->format == "RGB8") { r = s[0]; g = s[1]; b = s[2]; }
        else { b = s[0]; g = s[1]; r = s[2]; }
        uint8_t *t = img->mem + k * bpp;
        if (bpp == 1) t[0] = (uint8_t)((299 * r + 587 * g + 114 * b + 500) / 1000);
        else if (fmt == "RGB8") { t[0] = r; t[1] = g; t[2] = b; }
        else { t[0] = b; t[1] = g; t[2] = r; }
    }
    *out = img;
    return R_SUCCESS;
}

EXPORT int BGAPI2_Image_GetWidth(void *h, uint32_t *v) { Lock lk(g_mtx); GET(Image, img, h); *v = img->width; return R_SUCCESS; }
EXPORT int BGAPI2_Image_GetHeight(void *h, uint32_t *v) { Lock lk(g_mtx); GET(Image, img, h); *v = img->height; return R_SUCCESS; }
EXPORT int BGAPI2_Image_GetPixelformat(void *h, char *buf, uint64_t *size) { Lock lk(g_mtx); GET(Image, img, h); PUT(img->format); }
EXPORT int BGAPI2_Image_GetBuffer(void *h, void **v) { Lock lk(g_mtx); GET(Image, img, h); *v = img->mem; return R_SUCCESS; }
EXPORT int BGAPI2_Image_GetNodeMap(void *h, void **map) { Lock lk(g_mtx); GET(Image, img, h); *map = img->map; return R_SUCCESS; }
EXPORT int BGAPI2_Image_GetNodeMapFlat(void *h, void **map) { Lock lk(g_mtx); GET(Image, img, h); *map = img->map; return R_SUCCESS; }

EXPORT int BGAPI2_Image_Release(void *h)
{
    Lock lk(g_mtx);
    GET(Image, img, h);
    kill(img);
    std::vector<uint8_t>().swap(img->own);
    return R_SUCCESS;
}
