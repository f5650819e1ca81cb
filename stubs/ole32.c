/* Stand-in for the Windows Core Audio device, built as libole32.so for Mono: CoCreateInstance
   hands out an IMMDeviceEnumerator whose default endpoints (render 0, capture 1) give an
   IAudioEndpointVolume that keeps its level and mute and prints each change to stderr. The
   objects are static, so AddRef and Release count nothing. */
#include <stdio.h>
#include <string.h>

typedef long HRESULT;
typedef struct { unsigned int a; unsigned short b, c; unsigned char d[8]; } GUID;
typedef struct Object { void **vtbl; int flow; float level; int mute; } Object;

#define S_OK 0
#define E_NOINTERFACE ((HRESULT)0x80004002L)
#define E_NOTIMPL ((HRESULT)0x80004001L)

static const GUID IID_IDispatch = { 0x00020400, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const char *FlowNames[] = { "render", "capture" };

static HRESULT QueryInterface(Object *self, const GUID *iid, void **out)
{
    *out = memcmp(iid, &IID_IDispatch, sizeof(GUID)) ? self : NULL;
    return *out ? S_OK : E_NOINTERFACE;
}
static unsigned long AddRefOrRelease(Object *self) { return 1; }
static HRESULT NotImplemented(Object *self) { return E_NOTIMPL; }
static HRESULT Ok(Object *self) { return S_OK; }

static void *EnumeratorVtbl[8], *DeviceVtbl[7], *VolumeVtbl[21];
static Object Enumerator = { EnumeratorVtbl };
static Object Devices[2] = { { DeviceVtbl, 0 }, { DeviceVtbl, 1 } };
static Object Volumes[2] = { { VolumeVtbl, 0, 1.0f }, { VolumeVtbl, 1, 1.0f } };

static HRESULT GetDefaultAudioEndpoint(Object *self, int flow, int role, Object **device)
{
    if (flow < 0 || flow > 1) return E_NOTIMPL;
    *device = &Devices[flow];
    return S_OK;
}
static HRESULT Activate(Object *self, const GUID *iid, unsigned int ctx, void *params, Object **out)
{
    *out = &Volumes[self->flow];
    return S_OK;
}
static HRESULT GetChannelCount(Object *self, unsigned int *count) { *count = 2; return S_OK; }
static HRESULT SetMasterVolumeLevelScalar(Object *self, float level, const GUID *context)
{
    self->level = level;
    fprintf(stderr, "[ole32] %s master volume %.2f\n", FlowNames[self->flow], level);
    return S_OK;
}
static HRESULT GetMasterVolumeLevelScalar(Object *self, float *level) { *level = self->level; return S_OK; }
static HRESULT SetMute(Object *self, int mute, const GUID *context)
{
    self->mute = mute;
    fprintf(stderr, "[ole32] %s mute %s\n", FlowNames[self->flow], mute ? "on" : "off");
    return S_OK;
}
static HRESULT GetMute(Object *self, int *mute) { *mute = self->mute; return S_OK; }
static HRESULT GetVolumeStepInfo(Object *self, unsigned int *step, unsigned int *count) { *step = 0; *count = 100; return S_OK; }
static HRESULT QueryHardwareSupport(Object *self, unsigned int *mask) { *mask = 0; return S_OK; }
static HRESULT GetVolumeRange(Object *self, float *min, float *max, float *increment)
{
    *min = -96.0f; *max = 0.0f; *increment = 0.96f;
    return S_OK;
}

static void FillVtbl(void **vtbl, int slots)
{
    vtbl[0] = QueryInterface;
    vtbl[1] = vtbl[2] = AddRefOrRelease;
    for (int i = 3; i < slots; i++) vtbl[i] = NotImplemented;
}

HRESULT CoCreateInstance(const GUID *clsid, void *outer, unsigned int ctx, const GUID *iid, void **out)
{
    if (!EnumeratorVtbl[0])
    {
        FillVtbl(EnumeratorVtbl, 8);
        EnumeratorVtbl[4] = GetDefaultAudioEndpoint;
        FillVtbl(DeviceVtbl, 7);
        DeviceVtbl[3] = Activate;
        FillVtbl(VolumeVtbl, 21);
        VolumeVtbl[3] = VolumeVtbl[4] = Ok; /* (Un)RegisterControlChangeNotify: no notifications */
        VolumeVtbl[5] = GetChannelCount;
        VolumeVtbl[7] = SetMasterVolumeLevelScalar;
        VolumeVtbl[9] = GetMasterVolumeLevelScalar;
        VolumeVtbl[14] = SetMute;
        VolumeVtbl[15] = GetMute;
        VolumeVtbl[16] = GetVolumeStepInfo;
        VolumeVtbl[19] = QueryHardwareSupport;
        VolumeVtbl[20] = GetVolumeRange;
    }
    return QueryInterface(&Enumerator, iid, out);
}
