/* Stand-in for the D3D11/DXGI device (d3d11.dll): D3D11CreateDevice and only the COM vtable slots
 * that the saver's Hdr10 calls, on the objects it calls them on. It reports one output, SDR, or
 * HDR10 (colour space 12) when the environment has STUB_HDR_DISPLAY=1. Present and the copies
 * do nothing visible. Not part of the product. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { void **vt; int refs; } Obj;

#define S_OK 0
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define DXGI_ERROR_NOT_FOUND ((HRESULT)0x887A0002)
#define CS_SDR 0
#define CS_HDR10 12

static const GUID IID_IDXGIDevice = { 0x54ec77fa, 0x1377, 0x44e6, { 0x8c, 0x32, 0x88, 0xfd, 0x5f, 0x44, 0xc8, 0x4c } };
static const GUID IID_IDXGIOutput6 = { 0x068346e8, 0xaaec, 0x4b84, { 0xad, 0xd7, 0x13, 0x7f, 0x51, 0x3f, 0x77, 0xa1 } };
static const GUID IID_IDXGIFactory2 = { 0x50c83a1c, 0xe072, 0x4c48, { 0x87, 0xb0, 0x36, 0x30, 0xfa, 0x36, 0xa6, 0xd0 } };
static const GUID IID_IDXGISwapChain3 = { 0x94d99bdb, 0xf1f8, 0x4ab0, { 0xb2, 0x36, 0x7d, 0xa0, 0x17, 0x0e, 0xda, 0xb1 } };
static const GUID IID_IDXGISwapChain4 = { 0x3d585d5a, 0xbd4a, 0x489e, { 0xb1, 0xf4, 0x3d, 0xbc, 0xb6, 0x45, 0x2f, 0xfb } };
static const GUID IID_ID3D11Texture2D = { 0x6f15aaf2, 0xd208, 0x4e89, { 0x9a, 0xb4, 0x48, 0x95, 0x35, 0xd3, 0x4f, 0x9c } };

static int hdr_display(void) { const char *e = getenv("STUB_HDR_DISPLAY"); return e && !strcmp(e, "1"); }

static void *make(void **vt) { Obj *o = calloc(1, sizeof *o); o->vt = vt; o->refs = 1; return o; }
static uint32_t add_ref(Obj *o) { return ++o->refs; }
static uint32_t release(Obj *o) { int n = --o->refs; if (!n) free(o); return n; }

/* Answers for the object itself when it implements iid, with no new object. */
static HRESULT qi_self(Obj *o, const GUID *iid, const GUID *a, const GUID *b, void **out)
{
    if ((a && !memcmp(iid, a, sizeof *iid)) || (b && !memcmp(iid, b, sizeof *iid))) { add_ref(o); *out = o; return S_OK; }
    *out = NULL;
    return E_NOINTERFACE;
}
static HRESULT qi_none(Obj *o, const GUID *iid, void **out) { return qi_self(o, iid, NULL, NULL, out); }

/* ---- swap chain (IDXGISwapChain1..4) ---- */
static HRESULT sc_qi(Obj *o, const GUID *iid, void **out) { return qi_self(o, iid, &IID_IDXGISwapChain3, &IID_IDXGISwapChain4, out); }
static HRESULT sc_present(Obj *o, uint32_t sync, uint32_t flags) { (void)o; (void)sync; (void)flags; return S_OK; }
static void *tex_vt[3] = { qi_none, add_ref, release };
static HRESULT sc_get_buffer(Obj *o, uint32_t i, const GUID *iid, void **out)
{
    (void)o;
    if (i != 0 || memcmp(iid, &IID_ID3D11Texture2D, sizeof *iid)) { *out = NULL; return E_INVALIDARG; }
    *out = make(tex_vt);
    return S_OK;
}
static HRESULT sc_check_cs(Obj *o, uint32_t cs, uint32_t *support)
{
    (void)o;
    *support = cs == CS_SDR || (cs == CS_HDR10 && hdr_display()) ? 1 : 0;   /* 1: present supported */
    return S_OK;
}
static HRESULT sc_set_cs(Obj *o, uint32_t cs) { uint32_t s; sc_check_cs(o, cs, &s); return s ? S_OK : E_INVALIDARG; }
static HRESULT sc_metadata(Obj *o, uint32_t type, uint32_t size, const void *data) { (void)o; (void)type; (void)size; (void)data; return S_OK; }
static void *sc_vt[41] = { [0] = sc_qi, [1] = add_ref, [2] = release, [8] = sc_present, [9] = sc_get_buffer,
                           [37] = sc_check_cs, [38] = sc_set_cs, [40] = sc_metadata };

/* ---- factory (IDXGIFactory2) ---- */
static HRESULT fac_window_association(Obj *o, uintptr_t hwnd, uint32_t flags) { (void)o; (void)hwnd; (void)flags; return S_OK; }
static HRESULT fac_create_swap_chain(Obj *o, void *dev, uintptr_t hwnd, const void *desc, const void *fs, void *restrict_to, void **out)
{
    (void)o; (void)dev; (void)hwnd; (void)desc; (void)fs; (void)restrict_to;
    *out = make(sc_vt);
    return S_OK;
}
static void *fac_vt[16] = { [0] = qi_none, [1] = add_ref, [2] = release, [8] = fac_window_association, [15] = fac_create_swap_chain };

/* ---- output (IDXGIOutput..6): GetDesc1 fills DXGI_OUTPUT_DESC1 ---- */
static HRESULT out_qi(Obj *o, const GUID *iid, void **out) { return qi_self(o, iid, &IID_IDXGIOutput6, NULL, out); }
static HRESULT out_desc1(Obj *o, uint8_t *d)
{
    static const char name[] = "\\\\.\\DISPLAY1";
    int hdr = hdr_display();
    float max = hdr ? 1000.f : 300.f;
    (void)o;
    memset(d, 0, 152);
    for (int i = 0; name[i]; i++) d[2 * i] = (uint8_t)name[i];     /* DeviceName, UTF-16 */
    *(uint32_t *)(d + 100) = hdr ? CS_HDR10 : CS_SDR;               /* ColorSpace */
    memcpy(d + 140, &max, 4);                                       /* MaxLuminance */
    return S_OK;
}
static void *out_vt[28] = { [0] = out_qi, [1] = add_ref, [2] = release, [27] = out_desc1 };

/* ---- adapter (IDXGIAdapter) ---- */
static HRESULT ad_get_parent(Obj *o, const GUID *iid, void **out)
{
    (void)o;
    if (memcmp(iid, &IID_IDXGIFactory2, sizeof *iid)) { *out = NULL; return E_NOINTERFACE; }
    *out = make(fac_vt);
    return S_OK;
}
static HRESULT ad_enum_outputs(Obj *o, uint32_t i, void **out)
{
    (void)o;
    *out = i == 0 ? make(out_vt) : NULL;
    return i == 0 ? S_OK : DXGI_ERROR_NOT_FOUND;
}
static void *ad_vt[8] = { [0] = qi_none, [1] = add_ref, [2] = release, [6] = ad_get_parent, [7] = ad_enum_outputs };

/* ---- IDXGIDevice ---- */
static HRESULT dxgi_get_adapter(Obj *o, void **out) { (void)o; *out = make(ad_vt); return S_OK; }
static void *dxgi_vt[8] = { [0] = qi_none, [1] = add_ref, [2] = release, [7] = dxgi_get_adapter };

/* ---- ID3D11Device and its immediate context ---- */
static HRESULT dev_qi(Obj *o, const GUID *iid, void **out)
{
    (void)o;
    if (memcmp(iid, &IID_IDXGIDevice, sizeof *iid)) { *out = NULL; return E_NOINTERFACE; }
    *out = make(dxgi_vt);
    return S_OK;
}
static HRESULT dev_create_texture(Obj *o, const void *desc, const void *init, void **out)
{
    (void)o; (void)desc; (void)init;
    *out = make(tex_vt);
    return S_OK;
}
static void *dev_vt[6] = { [0] = dev_qi, [1] = add_ref, [2] = release, [5] = dev_create_texture };

static void ctx_copy(Obj *o, void *dst, void *src) { (void)o; (void)dst; (void)src; }
static void ctx_update(Obj *o, void *dst, uint32_t sub, const void *box, const void *data, uint32_t row, uint32_t depth)
{ (void)o; (void)dst; (void)sub; (void)box; (void)data; (void)row; (void)depth; }
static void *ctx_vt[49] = { [0] = qi_none, [1] = add_ref, [2] = release, [47] = ctx_copy, [48] = ctx_update };

HRESULT D3D11CreateDevice(void *adapter, int type, void *sw, uint32_t flags, const void *levels, uint32_t nlevels,
                          uint32_t sdk, void **dev, int32_t *level, void **ctx)
{
    (void)adapter; (void)type; (void)sw; (void)flags; (void)levels; (void)nlevels; (void)sdk;
    *dev = make(dev_vt);
    *level = 0xb000;   /* D3D_FEATURE_LEVEL_11_0 */
    *ctx = make(ctx_vt);
    return S_OK;
}
