/*
 * Stand-in for the camera maker's native SDK (CameraSdkCBindingsForCs) and the cameras behind it.
 *
 * The real library cannot be had here. This one exports the CsC_* functions that GARTARO.CameraSdk
 * calls, with the struct layouts of its C# classes (Pack = 8, UTF-16 text in LPWStr and CsC_String
 * parts, UTF-8 for plain string parameters), and simulates two cameras in memory: one on USB and
 * one on TCP/IP at 127.0.0.1 (nothing is sent over any network). Each camera has a property table,
 * captures images computed from its state, delivers live view frames computed from the crop, and
 * posts notifications to registered listeners.
 */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <errno.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))
#define CONSISTENCY 0xAABBCCDDu

typedef uint16_t char16;

/* ---- the layouts of the C# classes ---- */

typedef struct
{
    void (*Set)(const char16* text);
    uint32_t (*Get)(char16* buffer, uint32_t capacity);
    void* mStringHandle;
    uint32_t mConsistency;
} CsC_String;

typedef struct
{
    void (*Create)(CsC_String* target);
    uint32_t mConsistency;
} CsC_StringFactory;

typedef struct
{
    uint8_t (*Add)(uint32_t item);
    uint32_t mConsistency;
} CsC_UIntList;

typedef struct
{
    int32_t mConnection;
    const char16* mName;
    const char16* mSerialNum;
    const char16* mIPv4;
    uint8_t mIsOpen;
    uint32_t mConsistency;
} CsC_CameraListElement;

typedef struct
{
    void (*Clear)(void);
    uint8_t (*Add)(CsC_CameraListElement* item);
    uint32_t (*Size)(void);
    void* Get;
    void* Delete;
    void* mListHandle;
    uint32_t mConsistency;
} CsC_CameraList;

typedef struct
{
    uint32_t major, minor, build, magicEnd;
} CsC_Version;

typedef struct { int32_t x, y; } CsC_ValuePoint;
typedef struct { int32_t width, height; } CsC_ValueArea;
typedef struct { double width, height; } CsC_ValueAreaFloat;
typedef struct { CsC_ValuePoint pos; CsC_ValueArea size; } CsC_ValueRect;
typedef struct { double alpha, red, green, blue; } CsC_ValueColorFloat;
typedef struct { int64_t min, max; } CsC_ValueRange;
typedef struct { double min, max; } CsC_ValueRangeFloat;

typedef struct
{
    int32_t mType;
    int64_t mInt;
    double mDouble;
    CsC_String mString;
    CsC_String mPresentationString;
    CsC_ValuePoint mPoint;
    CsC_ValueArea mArea;
    CsC_ValueAreaFloat mAreaFloat;
    CsC_ValueRect mRect;
    CsC_ValueColorFloat mColor;
    CsC_ValueRange mRange;
    CsC_ValueRangeFloat mRangeFloat;
    uint32_t mConsistency;
} CsC_PropertyValue;

typedef struct
{
    uint8_t mHas;
    CsC_PropertyValue mMin;
    CsC_PropertyValue mMax;
} CsC_PropertyRange;

typedef struct
{
    uint32_t mPropertyId;
    CsC_PropertyValue mValue;
    CsC_PropertyValue mDefault;
    CsC_String mName;
    CsC_String mGroup;
    CsC_String mUnitString;
    CsC_String mDescription;
    uint8_t mReadOnly;
    uint8_t mEnabled;
    int32_t mUserLevel;
    uint8_t mSelectOnly;
    uint8_t mDisplayAsHex;
    uint8_t mRefreshRequired;
    uint32_t mDisplayIndex;
    CsC_PropertyRange mRange;
    uint8_t (*Add)(CsC_PropertyValue* item);
    void* mListHandle;
    uint32_t mConsistency;
} CsC_PropertySpecification;

typedef struct
{
    uint32_t mImageSize;
    uint32_t mWidth;
    uint32_t mHeight;
    uint32_t mPixelSize;
    int32_t mFormat;
    CsC_ValueRect mSourceCrop;
    CsC_ValueRect mRequestedCrop;
    CsC_ValueArea mFullImageSize;
    uint32_t mConsistency;
} CsC_LiveViewImageMeta;

typedef struct
{
    uint8_t mIsValid;
    int32_t mConnection;
    CsC_String mName;
    CsC_String mSerial;
    CsC_String mIpV4;
    uint32_t mConsistency;
} CsC_CameraInfo;

typedef struct
{
    int32_t mCameraId;
    uint32_t mNotificationType;
    uint32_t mPropertyId;
    uint32_t mCameraEventId;
    uint32_t mSdkEventId;
    CsC_CameraInfo mSdkCameraInfo;
    int32_t mTransferProgressInfo;
    uint32_t mConsistency;
} CsC_NotificationEvent;

/* ---- the values of the C# enums ---- */

enum
{
    kSuccess = 0,
    kError = -1,
    kErrorSdkNotOpen = -3,
    kErrorCameraNotOpen = -10,
    kErrorCameraNotFound = -11,
    kErrorCameraInvalidIpAddress = -15,
    kErrorPropertyNotFound = -20,
    kErrorPropertyWrongType = -23,
    kErrorPropertySetFailed = -25,
    kErrorNotificationTimeOut = -41,
    kErrorNotificationListenerNotRegistered = -45,
    kErrorCameraTriggerFailed = -50,
    kErrorImageReceiverTimeout = -60,
    kErrorCameraConnectionLimitReached = -90
};

enum { kLevelError = 1, kLevelInfo = 4 };
enum { kUSB3 = 3, kTCPIP = 4 };
enum { kBool = 1, kInt32 = 2, kFloat64 = 6, kString = 7, kEnum = 8, kRect = 13 };
enum { kUserLevelBasic = 0x05, kUserLevelAdvanced = 0x0A };
enum { kNotifyProperty = 1, kNotifyCameraEvent = 2, kNotifySdkEvent = 3, kNotifySpecificationChange = 4 };
enum { kImageTransferBegin = 1, kImageTransferProgress = 2, kImageReady = 3, kLiveViewStarted = 5, kLiveViewStopped = 6 };
enum { kCameraFound = 1, kCameraOpened = 3, kCameraClosed = 4 };
enum { kRGB24 = 1 };

/* ---- the simulated cameras ---- */

typedef struct
{
    uint32_t id;
    int32_t type;
    const char* name;
    const char* group;
    const char* description;
    const char* unit;
    int32_t userLevel;
    uint8_t readOnly;
    uint8_t hasRange;
    double min, max;
    const char* const* labels;
    int32_t labelCount;
    int64_t defaultInt;
    double defaultDouble;
    CsC_ValueRect defaultRect;
} PropertyDef;

static const char* const gWhiteBalanceLabels[] = { "Auto", "Daylight", "Cloudy", "Tungsten", "Flash" };

static const PropertyDef gProperties[] =
{
    { 0x101, kBool, "Exposure Lock", "Exposure", "Keeps the current exposure for the next captures", "", kUserLevelBasic, 0, 0, 0, 0, NULL, 0, 0, 0, { { 0, 0 }, { 0, 0 } } },
    { 0x102, kInt32, "Self Timer", "Capture", "Delay between trigger and capture", "s", kUserLevelBasic, 0, 1, 0, 30, NULL, 0, 0, 0, { { 0, 0 }, { 0, 0 } } },
    { 0x103, kFloat64, "Exposure Compensation", "Exposure", "Shifts the metered exposure", "EV", kUserLevelBasic, 0, 1, -3.0, 3.0, NULL, 0, 0, 0.0, { { 0, 0 }, { 0, 0 } } },
    { 0x104, kString, "Copyright", "Image", "Text written into every image file", "", kUserLevelAdvanced, 0, 0, 0, 0, NULL, 0, 0, 0, { { 0, 0 }, { 0, 0 } } },
    { 0x105, kEnum, "White Balance", "Color", "White balance preset", "", kUserLevelBasic, 0, 0, 0, 0, gWhiteBalanceLabels, 5, 0, 0, { { 0, 0 }, { 0, 0 } } },
    { 0x106, kRect, "Focus Area", "Focus", "Area of the image that autofocus measures", "px", kUserLevelAdvanced, 0, 0, 0, 0, NULL, 0, 0, 0, { { 100, 100 }, { 200, 150 } } },
    { 0x107, kInt32, "Battery Level", "Power", "Charge left in the battery", "%", kUserLevelBasic, 1, 0, 0, 0, NULL, 0, 87, 0, { { 0, 0 }, { 0, 0 } } },
};

#define PROPERTY_COUNT ((int)(sizeof(gProperties) / sizeof(gProperties[0])))
#define STRING_CAPACITY 256

typedef struct
{
    int64_t intValue;
    double doubleValue;
    char16 text[STRING_CAPACITY];
    CsC_ValueRect rect;
} PropertyState;

/* A buffer handed out by CsC_WaitForImage or CsC_WaitForLiveView until its release. */
typedef struct Buffer
{
    struct Buffer* next;
    uint64_t cleanUpId;
    uint32_t imageId;
    uint32_t size;
    uint8_t* data;
    char name[32];
} Buffer;

typedef struct
{
    int32_t connection;
    const char* name;
    const char* serial;
    const char* ip;
    int32_t fullWidth, fullHeight;
    uint8_t listed;
    int openSessions;
    PropertyState properties[PROPERTY_COUNT];
    uint8_t receiving;
    uint32_t capacityMB;
    uint32_t captureCount;
    Buffer* stored; /* captured images not yet fetched, oldest first */
    uint64_t storedBytes;
    uint8_t liveView;
    CsC_ValueRect crop;
    uint32_t maxDimension;
    unsigned wakeGeneration;
} CameraState;

#define CAMERA_COUNT 2
static CameraState gCameras[CAMERA_COUNT] =
{
    { kUSB3, "Simulated Camera A", "SC100001", "", 600, 400 },
    { kTCPIP, "Simulated Camera B", "SC200002", "127.0.0.1", 480, 320 },
};

/* Camera ids handed out by the opens: id i + 1 is a session on gSessionCamera[i]. */
#define SESSION_LIMIT 4096
static int gSessionCamera[SESSION_LIMIT];
static uint8_t gSessionOpen[SESSION_LIMIT];
static int gSessionCount;

/* ---- listeners ---- */

typedef struct Notification
{
    struct Notification* next;
    uint32_t type;
    int32_t cameraId;
    uint32_t propertyId;
    uint32_t cameraEventId;
    uint32_t sdkEventId;
    int32_t progress;
    int cameraIndex; /* the camera an SDK event describes */
} Notification;

#define LISTENER_LIMIT 64
typedef struct
{
    uint32_t id; /* 0 for a free slot */
    uint8_t catchAll;
    Notification* subscriptions;
    Notification* queue; /* oldest first */
    unsigned wakeGeneration;
} ListenerState;

static ListenerState gListeners[LISTENER_LIMIT];
static uint32_t gNextListenerId = 1;

/* ---- SDK state ---- */

static pthread_mutex_t gLock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static pthread_cond_t gChanged = PTHREAD_COND_INITIALIZER;
static uint8_t gSdkOpen;
static void (*gPrinter)(int level, const char* message);
static __thread char gLatestError[512];
static uint64_t gNextCleanUpId = 1;
static Buffer* gHandedOut;

static void print(int level, const char* format, ...)
{
    char message[512];
    va_list args;
    va_start(args, format);
    vsnprintf(message, sizeof(message), format, args);
    va_end(args);
    if (gPrinter != NULL)
    {
        gPrinter(level, message);
    }
}

/* Records the failure's message for CsC_GetLatestErrorMessage, prints it and returns the code. */
static int fail(int code, const char* format, ...)
{
    va_list args;
    va_start(args, format);
    vsnprintf(gLatestError, sizeof(gLatestError), format, args);
    va_end(args);
    print(kLevelError, "%s", gLatestError);
    return code;
}

static void lock(void)
{
    pthread_mutex_lock(&gLock);
}

/* Unlocks, clears the latest error after a success and returns the code. */
static int done(int code)
{
    if (code == kSuccess)
    {
        gLatestError[0] = 0;
    }
    pthread_mutex_unlock(&gLock);
    return code;
}

/* UTF-8 to UTF-16, always terminated. */
static void toUtf16(char16* target, size_t capacity, const char* text)
{
    const unsigned char* s = (const unsigned char*)text;
    size_t n = 0;
    while (*s != 0 && n + 2 < capacity)
    {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more == 3 ? 0x07 : more == 2 ? 0x0F : more == 1 ? 0x1F : 0x7F;
        for (; more > 0 && (*s & 0xC0) == 0x80; more--)
        {
            c = (c << 6) | (*s++ & 0x3F);
        }
        if (c >= 0x10000)
        {
            c -= 0x10000;
            target[n++] = (char16)(0xD800 + (c >> 10));
            c = 0xDC00 + (c & 0x3FF);
        }
        target[n++] = (char16)c;
    }
    target[n] = 0;
}

/* UTF-16 to text for messages; characters beyond ASCII become '?'. */
static void toAscii(char* target, size_t capacity, const char16* text)
{
    size_t n = 0;
    for (; text[n] != 0 && n + 1 < capacity; n++)
    {
        target[n] = text[n] < 0x80 ? (char)text[n] : '?';
    }
    target[n] = 0;
}

static void setString(CsC_String* target, const char* text)
{
    char16 buffer[STRING_CAPACITY * 2];
    toUtf16(buffer, STRING_CAPACITY * 2, text);
    target->Set(buffer);
}

/* Creates target through the factory and writes text into it. */
static void createString(CsC_StringFactory* factory, CsC_String* target, const char* text)
{
    factory->Create(target);
    setString(target, text);
}

static int requireOpenSdk(const char* call)
{
    return gSdkOpen ? kSuccess : fail(kErrorSdkNotOpen, "%s: the SDK is not open", call);
}

/* Finds the camera of an open camera id. */
static int openCamera(const char* call, int cameraId, CameraState** camera)
{
    int result = requireOpenSdk(call);
    if (result != kSuccess)
    {
        return result;
    }
    if (cameraId < 1 || cameraId > gSessionCount || !gSessionOpen[cameraId - 1])
    {
        return fail(kErrorCameraNotOpen, "%s: camera id %d is not open", call, cameraId);
    }
    *camera = &gCameras[gSessionCamera[cameraId - 1]];
    return kSuccess;
}

static struct timespec deadlineAfter(uint32_t timeoutMs)
{
    struct timespec deadline;
    clock_gettime(CLOCK_REALTIME, &deadline);
    deadline.tv_sec += timeoutMs / 1000;
    deadline.tv_nsec += (long)(timeoutMs % 1000) * 1000000L;
    if (deadline.tv_nsec >= 1000000000L)
    {
        deadline.tv_sec++;
        deadline.tv_nsec -= 1000000000L;
    }
    return deadline;
}

/* Waits for any change of state; a timeout of 0 waits without end. Returns 0 once the time is up. */
static int waitForChange(uint32_t timeoutMs, const struct timespec* deadline)
{
    if (timeoutMs == 0)
    {
        pthread_cond_wait(&gChanged, &gLock);
        return 1;
    }
    return pthread_cond_timedwait(&gChanged, &gLock, deadline) != ETIMEDOUT;
}

/* ---- notifications ---- */

static int sameSubscription(const Notification* a, const Notification* b)
{
    if (a->type != b->type)
    {
        return 0;
    }
    if (a->type == kNotifySdkEvent)
    {
        return a->sdkEventId == b->sdkEventId;
    }
    if (a->cameraId != b->cameraId)
    {
        return 0;
    }
    return a->type == kNotifyCameraEvent ? a->cameraEventId == b->cameraEventId : a->propertyId == b->propertyId;
}

/* Puts the event into the queue of every listener subscribed to it. */
static void post(uint32_t type, int32_t cameraId, uint32_t propertyId, uint32_t cameraEventId, uint32_t sdkEventId, int32_t progress, int cameraIndex)
{
    Notification event = { NULL, type, cameraId, propertyId, cameraEventId, sdkEventId, progress, cameraIndex };
    for (int i = 0; i < LISTENER_LIMIT; i++)
    {
        ListenerState* listener = &gListeners[i];
        int subscribed = listener->id != 0 && listener->catchAll && type != kNotifySpecificationChange;
        for (Notification* s = listener->subscriptions; listener->id != 0 && s != NULL && !subscribed; s = s->next)
        {
            subscribed = sameSubscription(s, &event);
        }
        if (subscribed)
        {
            Notification* copy = malloc(sizeof(Notification));
            *copy = event;
            Notification** last = &listener->queue;
            while (*last != NULL)
            {
                last = &(*last)->next;
            }
            *last = copy;
        }
    }
    pthread_cond_broadcast(&gChanged);
}

static void postCameraEvent(int cameraId, uint32_t cameraEventId, int32_t progress)
{
    post(kNotifyCameraEvent, cameraId, 0, cameraEventId, 0, progress, -1);
}

static void freeAll(Notification* list)
{
    while (list != NULL)
    {
        Notification* next = list->next;
        free(list);
        list = next;
    }
}

static int findListener(const char* call, uint32_t listenerId, ListenerState** listener)
{
    int result = requireOpenSdk(call);
    if (result != kSuccess)
    {
        return result;
    }
    for (int i = 0; i < LISTENER_LIMIT; i++)
    {
        if (listenerId != 0 && gListeners[i].id == listenerId)
        {
            *listener = &gListeners[i];
            return kSuccess;
        }
    }
    return fail(kErrorNotificationListenerNotRegistered, "%s: listener %u is not registered", call, listenerId);
}

/* ---- SDK ---- */

EXPORT int CsC_OpenSdk(void)
{
    lock();
    gSdkOpen = 1;
    print(kLevelInfo, "Camera SDK stand-in opened");
    return done(kSuccess);
}

EXPORT int CsC_CloseSdk(void)
{
    lock();
    gSdkOpen = 0;
    print(kLevelInfo, "Camera SDK stand-in closed");
    return done(kSuccess);
}

EXPORT uint8_t CsC_IsSdkOpen(void)
{
    return gSdkOpen;
}

EXPORT void CsC_SetMessagePrinter(void (*printer)(int level, const char* message))
{
    lock();
    gPrinter = printer;
    pthread_mutex_unlock(&gLock);
}

EXPORT void CsC_GetLatestErrorMessage(CsC_String* errorMessage)
{
    setString(errorMessage, gLatestError);
}

EXPORT int CsC_GetSdkVersion(CsC_Version* version)
{
    version->major = 1;
    version->minor = 0;
    version->build = 3;
    version->magicEnd = CONSISTENCY;
    return kSuccess;
}

EXPORT void CsC_GetSdkBuildDate(CsC_String* dateString)
{
    setString(dateString, __DATE__ " " __TIME__);
}

/* FNV-1a over what identifies this build: its source, date, time and compiler. */
EXPORT void CsC_GetSdkBuildHash(CsC_String* hashString)
{
    const char* build = __FILE__ __DATE__ __TIME__ __VERSION__;
    uint64_t hash = 14695981039346656037ull;
    for (const char* c = build; *c != 0; c++)
    {
        hash = (hash ^ (unsigned char)*c) * 1099511628211ull;
    }
    char text[17];
    snprintf(text, sizeof(text), "%016llx", (unsigned long long)hash);
    setString(hashString, text);
}

EXPORT void CsC_GetSdkBuildCompiler(CsC_String* compilerString)
{
    setString(compilerString, "gcc " __VERSION__);
}

/* ---- discovery, opening and closing ---- */

EXPORT int CsC_GetAvailableCameras(CsC_CameraList* cameraList)
{
    lock();
    int result = requireOpenSdk("GetAvailableCameras");
    for (int i = 0; i < CAMERA_COUNT && result == kSuccess; i++)
    {
        CameraState* camera = &gCameras[i];
        char16 name[64], serial[64], ip[64];
        toUtf16(name, 64, camera->name);
        toUtf16(serial, 64, camera->serial);
        toUtf16(ip, 64, camera->ip);
        CsC_CameraListElement element = { camera->connection, name, serial, ip, camera->openSessions > 0, CONSISTENCY };
        cameraList->Add(&element);
        if (!camera->listed)
        {
            camera->listed = 1;
            post(kNotifySdkEvent, -1, UINT32_MAX, 0, kCameraFound, 0, i);
        }
    }
    return done(result);
}

/* Opens a session on camera index, so a new camera id. */
static int openSession(int* cameraId, int index)
{
    if (gSessionCount == SESSION_LIMIT)
    {
        return fail(kErrorCameraConnectionLimitReached, "Open camera %s: all %d camera ids are used", gCameras[index].name, SESSION_LIMIT);
    }
    gSessionCamera[gSessionCount] = index;
    gSessionOpen[gSessionCount] = 1;
    *cameraId = ++gSessionCount;
    gCameras[index].openSessions++;
    print(kLevelInfo, "Camera %s (serial %s) opened as camera id %d", gCameras[index].name, gCameras[index].serial, *cameraId);
    post(kNotifySdkEvent, *cameraId, UINT32_MAX, 0, kCameraOpened, 0, index);
    return kSuccess;
}

EXPORT int CsC_OpenUsbCamera(int* cameraId, const char* serialNumber, const char* password)
{
    lock();
    int result = requireOpenSdk("OpenUsbCamera");
    if (result != kSuccess)
    {
        return done(result);
    }
    for (int i = 0; i < CAMERA_COUNT; i++)
    {
        int wanted = serialNumber == NULL || serialNumber[0] == 0 || strcmp(serialNumber, gCameras[i].serial) == 0;
        if (gCameras[i].connection != kTCPIP && wanted)
        {
            return done(openSession(cameraId, i));
        }
    }
    return done(fail(kErrorCameraNotFound, "OpenUsbCamera: no USB camera with serial number '%s'", serialNumber));
}

EXPORT int CsC_OpenIpCamera(int* cameraId, const char* ipAddress, const char* password)
{
    lock();
    int result = requireOpenSdk("OpenIpCamera");
    if (result != kSuccess)
    {
        return done(result);
    }
    struct in_addr address, cameraAddress;
    if (ipAddress == NULL || inet_pton(AF_INET, ipAddress, &address) != 1)
    {
        return done(fail(kErrorCameraInvalidIpAddress, "OpenIpCamera: '%s' is not an IPv4 address", ipAddress != NULL ? ipAddress : "(null)"));
    }
    for (int i = 0; i < CAMERA_COUNT; i++)
    {
        if (gCameras[i].connection == kTCPIP && inet_pton(AF_INET, gCameras[i].ip, &cameraAddress) == 1 && cameraAddress.s_addr == address.s_addr)
        {
            return done(openSession(cameraId, i));
        }
    }
    return done(fail(kErrorCameraNotFound, "OpenIpCamera: no camera at %s", ipAddress));
}

EXPORT int CsC_CloseCamera(int cameraId)
{
    lock();
    CameraState* camera;
    int result = openCamera("CloseCamera", cameraId, &camera);
    if (result == kSuccess)
    {
        gSessionOpen[cameraId - 1] = 0;
        camera->openSessions--;
        print(kLevelInfo, "Camera %s (serial %s) with camera id %d closed", camera->name, camera->serial, cameraId);
        post(kNotifySdkEvent, cameraId, UINT32_MAX, 0, kCameraClosed, 0, (int)(camera - gCameras));
    }
    return done(result);
}

EXPORT int CsC_IsCameraOpen(int cameraId, uint8_t* isOpen)
{
    lock();
    int result = requireOpenSdk("IsCameraOpen");
    if (result == kSuccess && (cameraId < 1 || cameraId > gSessionCount))
    {
        result = fail(kErrorCameraNotOpen, "IsCameraOpen: camera id %d was never opened", cameraId);
    }
    if (result == kSuccess)
    {
        *isOpen = gSessionOpen[cameraId - 1];
    }
    return done(result);
}

EXPORT int CsC_GetConnectionType(int cameraId, int* connectionType)
{
    lock();
    CameraState* camera;
    int result = openCamera("GetConnectionType", cameraId, &camera);
    if (result == kSuccess)
    {
        *connectionType = camera->connection;
    }
    return done(result);
}

/* ---- properties ---- */

static int findProperty(const char* call, CameraState* camera, uint32_t propertyId, int* index)
{
    for (int i = 0; i < PROPERTY_COUNT; i++)
    {
        if (gProperties[i].id == propertyId)
        {
            *index = i;
            return kSuccess;
        }
    }
    return fail(kErrorPropertyNotFound, "%s: camera %s has no property 0x%x", call, camera->name, propertyId);
}

/* The text of a value: the label of an enum, the text of the value for the others. */
static void presentation(char* text, size_t capacity, const PropertyDef* def, int64_t intValue, double doubleValue, const CsC_ValueRect* rect, const char16* string)
{
    switch (def->type)
    {
        case kBool:
            snprintf(text, capacity, "%s", intValue ? "True" : "False");
            break;
        case kFloat64:
            snprintf(text, capacity, "%g", doubleValue);
            break;
        case kString:
            toAscii(text, capacity, string);
            break;
        case kEnum:
            snprintf(text, capacity, "%s", intValue >= 0 && intValue < def->labelCount ? def->labels[intValue] : "?");
            break;
        case kRect:
            snprintf(text, capacity, "{ (%d, %d), (%d, %d) }", rect->pos.x, rect->pos.y, rect->size.width, rect->size.height);
            break;
        default:
            snprintf(text, capacity, "%lld", (long long)intValue);
            break;
    }
}

/* Fills a value of the property's type, its strings through the factory. */
static void fillValue(CsC_PropertyValue* value, const PropertyDef* def, int64_t intValue, double doubleValue, const CsC_ValueRect* rect, const char16* string, CsC_StringFactory* factory)
{
    char text[STRING_CAPACITY];
    value->mType = def->type;
    value->mInt = intValue;
    value->mDouble = doubleValue;
    value->mRect = *rect;
    if (def->type == kString)
    {
        factory->Create(&value->mString);
        value->mString.Set(string);
    }
    presentation(text, sizeof(text), def, intValue, doubleValue, rect, string);
    factory->Create(&value->mPresentationString);
    if (def->type == kString)
    {
        value->mPresentationString.Set(string);
    }
    else
    {
        setString(&value->mPresentationString, text);
    }
    value->mConsistency = CONSISTENCY;
}

static void fillCurrentValue(CsC_PropertyValue* value, CameraState* camera, int index, CsC_StringFactory* factory)
{
    PropertyState* state = &camera->properties[index];
    fillValue(value, &gProperties[index], state->intValue, state->doubleValue, &state->rect, state->text, factory);
}

static void setDefaults(CameraState* camera)
{
    for (int i = 0; i < PROPERTY_COUNT; i++)
    {
        camera->properties[i].intValue = gProperties[i].defaultInt;
        camera->properties[i].doubleValue = gProperties[i].defaultDouble;
        camera->properties[i].text[0] = 0;
        camera->properties[i].rect = gProperties[i].defaultRect;
    }
    camera->receiving = 1;
    camera->capacityMB = 1024;
    camera->crop.pos.x = camera->crop.pos.y = 0;
    camera->crop.size.width = camera->fullWidth;
    camera->crop.size.height = camera->fullHeight;
    camera->maxDimension = 320;
}

/* Gives each camera its defaults when the library is loaded. */
__attribute__((constructor)) static void initializeCameras(void)
{
    for (int i = 0; i < CAMERA_COUNT; i++)
    {
        setDefaults(&gCameras[i]);
    }
}

EXPORT int CsC_GetAllPropertyIds(int cameraId, CsC_UIntList* propertyList)
{
    lock();
    CameraState* camera;
    int result = openCamera("GetAllPropertyIds", cameraId, &camera);
    for (int i = 0; i < PROPERTY_COUNT && result == kSuccess; i++)
    {
        propertyList->Add(gProperties[i].id);
    }
    return done(result);
}

EXPORT int CsC_GetPropertyValue(int cameraId, uint32_t propertyId, CsC_PropertyValue* propertyValue, CsC_StringFactory* stringFactory)
{
    lock();
    CameraState* camera;
    int index = 0;
    int result = openCamera("GetPropertyValue", cameraId, &camera);
    if (result == kSuccess)
    {
        result = findProperty("GetPropertyValue", camera, propertyId, &index);
    }
    if (result == kSuccess)
    {
        fillCurrentValue(propertyValue, camera, index, stringFactory);
    }
    return done(result);
}

EXPORT int CsC_GetPropertySpec(int cameraId, uint32_t propertyId, CsC_PropertySpecification* spec, CsC_StringFactory* factory)
{
    lock();
    CameraState* camera;
    int index = 0;
    int result = openCamera("GetPropertySpec", cameraId, &camera);
    if (result == kSuccess)
    {
        result = findProperty("GetPropertySpec", camera, propertyId, &index);
    }
    if (result != kSuccess)
    {
        return done(result);
    }
    const PropertyDef* def = &gProperties[index];
    static const char16 empty[1] = { 0 };
    spec->mPropertyId = def->id;
    fillCurrentValue(&spec->mValue, camera, index, factory);
    fillValue(&spec->mDefault, def, def->defaultInt, def->defaultDouble, &def->defaultRect, empty, factory);
    createString(factory, &spec->mName, def->name);
    createString(factory, &spec->mGroup, def->group);
    createString(factory, &spec->mUnitString, def->unit);
    createString(factory, &spec->mDescription, def->description);
    spec->mReadOnly = def->readOnly;
    spec->mEnabled = 1;
    spec->mUserLevel = def->userLevel;
    spec->mSelectOnly = def->type == kEnum;
    spec->mDisplayAsHex = 0;
    spec->mRefreshRequired = 0;
    spec->mDisplayIndex = (uint32_t)index;
    spec->mRange.mHas = def->hasRange;
    if (def->hasRange)
    {
        fillValue(&spec->mRange.mMin, def, (int64_t)def->min, def->min, &def->defaultRect, empty, factory);
        fillValue(&spec->mRange.mMax, def, (int64_t)def->max, def->max, &def->defaultRect, empty, factory);
    }
    for (int i = 0; i < def->labelCount; i++)
    {
        CsC_PropertyValue item;
        memset(&item, 0, sizeof(item));
        fillValue(&item, def, i, 0, &def->defaultRect, empty, factory);
        spec->Add(&item);
    }
    return done(kSuccess);
}

EXPORT int CsC_SetPropertyValue(int cameraId, uint32_t propertyId, CsC_PropertyValue* value)
{
    lock();
    CameraState* camera;
    int index = 0;
    int result = openCamera("SetPropertyValue", cameraId, &camera);
    if (result == kSuccess)
    {
        result = findProperty("SetPropertyValue", camera, propertyId, &index);
    }
    if (result != kSuccess)
    {
        return done(result);
    }
    const PropertyDef* def = &gProperties[index];
    PropertyState* state = &camera->properties[index];
    if (value->mType != def->type)
    {
        return done(fail(kErrorPropertyWrongType, "SetPropertyValue: property '%s' takes values of type %d, not %d", def->name, def->type, value->mType));
    }
    if (def->readOnly)
    {
        return done(fail(kErrorPropertySetFailed, "SetPropertyValue: property '%s' is read-only", def->name));
    }
    double number = def->type == kFloat64 ? value->mDouble : (double)value->mInt;
    if (def->hasRange && (number < def->min || number > def->max))
    {
        return done(fail(kErrorPropertySetFailed, "SetPropertyValue: %g is outside the range %g...%g of property '%s'", number, def->min, def->max, def->name));
    }
    if (def->type == kEnum && (value->mInt < 0 || value->mInt >= def->labelCount))
    {
        return done(fail(kErrorPropertySetFailed, "SetPropertyValue: %lld is not a value of property '%s'", (long long)value->mInt, def->name));
    }
    state->intValue = def->type == kBool ? value->mInt != 0 : value->mInt;
    state->doubleValue = value->mDouble;
    state->rect = value->mRect;
    if (def->type == kString)
    {
        state->text[0] = 0;
        if (value->mString.Get != NULL)
        {
            value->mString.Get(state->text, STRING_CAPACITY);
        }
    }
    post(kNotifyProperty, cameraId, propertyId, 0, 0, 0, -1);
    post(kNotifySpecificationChange, cameraId, propertyId, 0, 0, 0, -1);
    return done(kSuccess);
}

/* ---- capture and image receiving ---- */

#define IMAGE_SIZE (16 * 1024)

EXPORT int CsC_TriggerCapture(int cameraId)
{
    lock();
    CameraState* camera;
    int result = openCamera("TriggerCapture", cameraId, &camera);
    if (result != kSuccess)
    {
        return done(result);
    }
    if (!camera->receiving)
    {
        camera->captureCount++;
        return done(kSuccess);
    }
    if (camera->storedBytes + IMAGE_SIZE > (uint64_t)camera->capacityMB * 1024 * 1024)
    {
        return done(fail(kErrorCameraTriggerFailed, "TriggerCapture: the host storage of %u MB for camera %s is full", camera->capacityMB, camera->name));
    }
    Buffer* image = calloc(1, sizeof(Buffer));
    image->imageId = ++camera->captureCount;
    image->size = IMAGE_SIZE;
    image->data = malloc(IMAGE_SIZE);
    snprintf(image->name, sizeof(image->name), "CAP%05u.IIQ", image->imageId);

    /* The image: its number, the camera and the current property values, then filler. */
    int length = snprintf((char*)image->data, IMAGE_SIZE, "IIQ image %u of camera %s (serial %s)\n", image->imageId, camera->name, camera->serial);
    for (int i = 0; i < PROPERTY_COUNT; i++)
    {
        char text[STRING_CAPACITY];
        PropertyState* state = &camera->properties[i];
        presentation(text, sizeof(text), &gProperties[i], state->intValue, state->doubleValue, &state->rect, state->text);
        length += snprintf((char*)image->data + length, IMAGE_SIZE - length, "%s=%s\n", gProperties[i].name, text);
    }
    for (uint32_t i = length; i < IMAGE_SIZE; i++)
    {
        image->data[i] = (uint8_t)(i * 31 + image->imageId * 7);
    }

    postCameraEvent(cameraId, kImageTransferBegin, 0);
    postCameraEvent(cameraId, kImageTransferProgress, 100);
    Buffer** last = &camera->stored;
    while (*last != NULL)
    {
        last = &(*last)->next;
    }
    *last = image;
    camera->storedBytes += IMAGE_SIZE;
    postCameraEvent(cameraId, kImageReady, 100);
    return done(kSuccess);
}

EXPORT int CsC_EnableImageReceiving(int cameraId, uint8_t enable)
{
    lock();
    CameraState* camera;
    int result = openCamera("EnableImageReceiving", cameraId, &camera);
    if (result == kSuccess)
    {
        camera->receiving = enable != 0;
    }
    return done(result);
}

EXPORT int CsC_SetHostStorageCapacity(int cameraId, uint32_t capacityMB)
{
    lock();
    CameraState* camera;
    int result = openCamera("SetHostStorageCapacity", cameraId, &camera);
    if (result == kSuccess)
    {
        camera->capacityMB = capacityMB;
    }
    return done(result);
}

EXPORT int CsC_WakeUpWaitingImageThreads(int cameraId)
{
    lock();
    CameraState* camera;
    int result = openCamera("WakeUpWaitingImageThreads", cameraId, &camera);
    if (result == kSuccess)
    {
        camera->wakeGeneration++;
        pthread_cond_broadcast(&gChanged);
    }
    return done(result);
}

/* Keeps a buffer handed out under a new clean-up id until its release. */
static uint64_t handOut(Buffer* buffer)
{
    buffer->cleanUpId = gNextCleanUpId++;
    buffer->next = gHandedOut;
    gHandedOut = buffer;
    return buffer->cleanUpId;
}

static int release(const char* call, uint64_t cleanUpId)
{
    lock();
    for (Buffer** b = &gHandedOut; *b != NULL; b = &(*b)->next)
    {
        if ((*b)->cleanUpId == cleanUpId)
        {
            Buffer* found = *b;
            *b = found->next;
            free(found->data);
            free(found);
            return done(kSuccess);
        }
    }
    return done(fail(kError, "%s: no buffer with clean-up id %llu", call, (unsigned long long)cleanUpId));
}

EXPORT int CsC_WaitForImage(int cameraId, uint8_t** imageData, uint32_t* imageSize, uint32_t* cleanUpId, uint32_t* imageId, CsC_String* filename, uint32_t timeoutMs)
{
    lock();
    CameraState* camera = NULL;
    int result = openCamera("WaitForImage", cameraId, &camera);
    unsigned generation = camera != NULL ? camera->wakeGeneration : 0;
    struct timespec deadline = deadlineAfter(timeoutMs);
    while (result == kSuccess && camera->stored == NULL)
    {
        if (camera->wakeGeneration != generation || !waitForChange(timeoutMs, &deadline))
        {
            result = fail(kErrorImageReceiverTimeout, "WaitForImage: no image from camera %s within %u ms", camera->name, timeoutMs);
        }
    }
    if (result == kSuccess)
    {
        Buffer* image = camera->stored;
        camera->stored = image->next;
        camera->storedBytes -= image->size;
        *imageData = image->data;
        *imageSize = image->size;
        *imageId = image->imageId;
        *cleanUpId = (uint32_t)handOut(image);
        setString(filename, image->name);
    }
    return done(result);
}

EXPORT int CsC_ReleaseImageData(uint32_t id)
{
    return release("ReleaseImageData", id);
}

/* ---- live view ---- */

EXPORT int CsC_SetLiveViewEnable(int cameraId, uint8_t enable)
{
    lock();
    CameraState* camera;
    int result = openCamera("SetLiveViewEnable", cameraId, &camera);
    if (result == kSuccess && camera->liveView != (enable != 0))
    {
        camera->liveView = enable != 0;
        postCameraEvent(cameraId, enable ? kLiveViewStarted : kLiveViewStopped, 0);
    }
    return done(result);
}

/* A frame of the crop, its longer side at most the preferred maximum dimension, in RGB24; each
   pixel is computed from its place in the full image. */
EXPORT int CsC_WaitForLiveView(int cameraId, uint8_t** imageData, CsC_LiveViewImageMeta* meta, uint64_t* cleanUpId, uint32_t timeoutMs)
{
    lock();
    CameraState* camera = NULL;
    int result = openCamera("WaitForLiveView", cameraId, &camera);
    unsigned generation = camera != NULL ? camera->wakeGeneration : 0;
    struct timespec deadline = deadlineAfter(timeoutMs);
    while (result == kSuccess && !camera->liveView)
    {
        if (camera->wakeGeneration != generation || !waitForChange(timeoutMs, &deadline))
        {
            result = fail(kErrorImageReceiverTimeout, "WaitForLiveView: live view of camera %s is off", camera->name);
        }
    }
    if (result != kSuccess)
    {
        return done(result);
    }
    CsC_ValueRect crop = camera->crop;
    uint32_t longer = crop.size.width > crop.size.height ? crop.size.width : crop.size.height;
    uint32_t width = crop.size.width, height = crop.size.height;
    if (longer > camera->maxDimension)
    {
        width = (uint32_t)crop.size.width * camera->maxDimension / longer;
        height = (uint32_t)crop.size.height * camera->maxDimension / longer;
        width = width > 0 ? width : 1;
        height = height > 0 ? height : 1;
    }
    Buffer* frame = calloc(1, sizeof(Buffer));
    frame->size = width * height * 3;
    frame->data = malloc(frame->size);
    for (uint32_t y = 0; y < height; y++)
    {
        for (uint32_t x = 0; x < width; x++)
        {
            uint32_t fullX = crop.pos.x + x * crop.size.width / width;
            uint32_t fullY = crop.pos.y + y * crop.size.height / height;
            uint8_t* pixel = frame->data + (y * width + x) * 3;
            pixel[0] = (uint8_t)(fullX * 255 / camera->fullWidth);
            pixel[1] = (uint8_t)(fullY * 255 / camera->fullHeight);
            pixel[2] = (uint8_t)((fullX ^ fullY) & 0xFF);
        }
    }
    meta->mImageSize = frame->size;
    meta->mWidth = width;
    meta->mHeight = height;
    meta->mPixelSize = 3;
    meta->mFormat = kRGB24;
    meta->mSourceCrop = crop;
    meta->mRequestedCrop = camera->crop;
    meta->mFullImageSize.width = camera->fullWidth;
    meta->mFullImageSize.height = camera->fullHeight;
    meta->mConsistency = CONSISTENCY;
    *imageData = frame->data;
    *cleanUpId = handOut(frame);
    return done(kSuccess);
}

EXPORT int CsC_ReleaseLiveViewData(uint64_t id)
{
    return release("ReleaseLiveViewData", id);
}

EXPORT int CsC_GetLiveViewCrop(int cameraId, CsC_ValueRect* cropRect)
{
    lock();
    CameraState* camera;
    int result = openCamera("GetLiveViewCrop", cameraId, &camera);
    if (result == kSuccess)
    {
        *cropRect = camera->crop;
    }
    return done(result);
}

EXPORT int CsC_SetLiveViewCrop(int cameraId, CsC_ValueRect* cropRect)
{
    lock();
    CameraState* camera;
    int result = openCamera("SetLiveViewCrop", cameraId, &camera);
    if (result != kSuccess)
    {
        return done(result);
    }
    CsC_ValueRect crop = *cropRect;
    if (crop.pos.x < 0 || crop.pos.y < 0 || crop.size.width < 1 || crop.size.height < 1 ||
        crop.pos.x + crop.size.width > camera->fullWidth || crop.pos.y + crop.size.height > camera->fullHeight)
    {
        return done(fail(kError, "SetLiveViewCrop: the crop { (%d, %d), (%d, %d) } does not lie inside the %dx%d image of camera %s",
                         crop.pos.x, crop.pos.y, crop.size.width, crop.size.height, camera->fullWidth, camera->fullHeight, camera->name));
    }
    camera->crop = crop;
    return done(kSuccess);
}

EXPORT int CsC_GetLiveViewPreferredMaxDimension(int cameraId, uint32_t* maxDim)
{
    lock();
    CameraState* camera;
    int result = openCamera("GetLiveViewPreferredMaxDimension", cameraId, &camera);
    if (result == kSuccess)
    {
        *maxDim = camera->maxDimension;
    }
    return done(result);
}

EXPORT int CsC_SetLiveViewPreferredMaxDimension(int cameraId, uint32_t maxDim)
{
    lock();
    CameraState* camera;
    int result = openCamera("SetLiveViewPreferredMaxDimension", cameraId, &camera);
    if (result == kSuccess && maxDim == 0)
    {
        result = fail(kError, "SetLiveViewPreferredMaxDimension: a frame of camera %s needs at least one pixel", camera->name);
    }
    if (result == kSuccess)
    {
        camera->maxDimension = maxDim;
    }
    return done(result);
}

EXPORT int CsC_GetLiveViewFullImageSize(int cameraId, uint32_t* width, uint32_t* height)
{
    lock();
    CameraState* camera;
    int result = openCamera("GetLiveViewFullImageSize", cameraId, &camera);
    if (result == kSuccess)
    {
        *width = camera->fullWidth;
        *height = camera->fullHeight;
    }
    return done(result);
}

/* ---- listeners ---- */

EXPORT int CsC_RegisterListener(uint32_t* listenerId)
{
    lock();
    int result = requireOpenSdk("RegisterListener");
    for (int i = 0; i < LISTENER_LIMIT && result == kSuccess; i++)
    {
        if (gListeners[i].id == 0)
        {
            memset(&gListeners[i], 0, sizeof(ListenerState));
            gListeners[i].id = *listenerId = gNextListenerId++;
            return done(kSuccess);
        }
    }
    return done(result != kSuccess ? result : fail(kError, "RegisterListener: all %d listeners are registered", LISTENER_LIMIT));
}

EXPORT int CsC_DeregisterListener(uint32_t listenerId)
{
    lock();
    ListenerState* listener;
    int result = findListener("DeregisterListener", listenerId, &listener);
    if (result == kSuccess)
    {
        freeAll(listener->subscriptions);
        freeAll(listener->queue);
        memset(listener, 0, sizeof(ListenerState));
        pthread_cond_broadcast(&gChanged);
    }
    return done(result);
}

static Notification subscriptionOf(const CsC_NotificationEvent* event)
{
    Notification subscription = { NULL, event->mNotificationType, event->mCameraId, event->mPropertyId, event->mCameraEventId, event->mSdkEventId, 0, -1 };
    return subscription;
}

EXPORT int CsC_EnableNotification(uint32_t listenerId, CsC_NotificationEvent* event)
{
    lock();
    ListenerState* listener;
    int result = findListener("EnableNotification", listenerId, &listener);
    Notification subscription = subscriptionOf(event);
    for (Notification* s = result == kSuccess ? listener->subscriptions : NULL; s != NULL; s = s->next)
    {
        if (sameSubscription(s, &subscription))
        {
            return done(kSuccess);
        }
    }
    if (result == kSuccess)
    {
        Notification* added = malloc(sizeof(Notification));
        *added = subscription;
        added->next = listener->subscriptions;
        listener->subscriptions = added;
    }
    return done(result);
}

EXPORT int CsC_DisableNotification(uint32_t listenerId, CsC_NotificationEvent* event)
{
    lock();
    ListenerState* listener;
    int result = findListener("DisableNotification", listenerId, &listener);
    Notification subscription = subscriptionOf(event);
    for (Notification** s = result == kSuccess ? &listener->subscriptions : NULL; s != NULL && *s != NULL; s = &(*s)->next)
    {
        if (sameSubscription(*s, &subscription))
        {
            Notification* found = *s;
            *s = found->next;
            free(found);
            break;
        }
    }
    return done(result);
}

EXPORT int CsC_DisableAllNotifications(uint32_t listenerId)
{
    lock();
    ListenerState* listener;
    int result = findListener("DisableAllNotifications", listenerId, &listener);
    if (result == kSuccess)
    {
        freeAll(listener->subscriptions);
        listener->subscriptions = NULL;
        listener->catchAll = 0;
    }
    return done(result);
}

static int setCatchAll(const char* call, uint32_t listenerId, uint8_t catchAll)
{
    lock();
    ListenerState* listener;
    int result = findListener(call, listenerId, &listener);
    if (result == kSuccess)
    {
        listener->catchAll = catchAll;
    }
    return done(result);
}

EXPORT int CsC_EnableCatchAllNotifications(uint32_t listenerId)
{
    return setCatchAll("EnableCatchAllNotifications", listenerId, 1);
}

EXPORT int CsC_DisableCatchAllNotifications(uint32_t listenerId)
{
    return setCatchAll("DisableCatchAllNotifications", listenerId, 0);
}

EXPORT int CsC_WakeUpWaitingThread(uint32_t listenerId)
{
    lock();
    ListenerState* listener;
    int result = findListener("WakeUpWaitingThread", listenerId, &listener);
    if (result == kSuccess)
    {
        listener->wakeGeneration++;
        pthread_cond_broadcast(&gChanged);
    }
    return done(result);
}

EXPORT int CsC_WaitForNotification(uint32_t listenerId, CsC_NotificationEvent* event, uint32_t timeoutMs, CsC_StringFactory* factory)
{
    lock();
    ListenerState* listener = NULL;
    int result = findListener("WaitForNotification", listenerId, &listener);
    unsigned generation = listener != NULL ? listener->wakeGeneration : 0;
    struct timespec deadline = deadlineAfter(timeoutMs);
    while (result == kSuccess && listener->queue == NULL)
    {
        if (listener->id != listenerId || listener->wakeGeneration != generation || !waitForChange(timeoutMs, &deadline))
        {
            result = fail(kErrorNotificationTimeOut, "WaitForNotification: no notification for listener %u within %u ms", listenerId, timeoutMs);
        }
    }
    if (result != kSuccess)
    {
        return done(result);
    }
    Notification* next = listener->queue;
    listener->queue = next->next;
    event->mCameraId = next->cameraId;
    event->mNotificationType = next->type;
    event->mPropertyId = next->propertyId;
    event->mCameraEventId = next->cameraEventId;
    event->mSdkEventId = next->sdkEventId;
    event->mTransferProgressInfo = next->progress;
    event->mSdkCameraInfo.mIsValid = next->cameraIndex >= 0;
    if (next->cameraIndex >= 0)
    {
        CameraState* camera = &gCameras[next->cameraIndex];
        event->mSdkCameraInfo.mConnection = camera->connection;
        createString(factory, &event->mSdkCameraInfo.mName, camera->name);
        createString(factory, &event->mSdkCameraInfo.mSerial, camera->serial);
        createString(factory, &event->mSdkCameraInfo.mIpV4, camera->ip);
    }
    event->mSdkCameraInfo.mConsistency = CONSISTENCY;
    event->mConsistency = CONSISTENCY;
    free(next);
    return done(kSuccess);
}
