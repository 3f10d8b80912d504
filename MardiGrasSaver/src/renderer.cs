/*
 * Renders an animated scene with OpenGL: embedded gzip meshes, instanced objects, a procedural
 * street backdrop and an HDR post pass. Init must run first, with a current GL context. It loads
 * the GL entry points, compiles the object, background and post programs, builds one VAO per
 * object kind and picks an MSAA sample count. Each Draw renders every viewport rectangle into a
 * shared multisampled FP16 framebuffer through DrawView. DrawView draws the backdrop, culls and
 * packs pose instances from a cached Choreo, and issues one instanced draw per kind. Draw then
 * resolves into a mipmapped texture and grades it into the target, which ReadBack can copy into a
 * Bitmap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace MardiGrasSaver {

class Renderer {
    /// <summary>
    /// Resource base names, indexed by kind; Init opens NAMES[k] + ".mesh" for every k below NK, so
    /// the array must have at least NK entries.
    /// </summary>
    static readonly string[] NAMES = { "mask", "beads", "cake", "jester", "trumpet", "fleur", "doubloon", "plume", "crown", "drum" };
    const int NK = Choreo.KINDS;
    /// <summary>
    /// bgVao stays empty: the background and post vertex shaders build their full-screen triangle
    /// from gl_VertexID alone, so it only satisfies the need for a bound VAO.
    /// </summary>
    uint objProg, bgProg, bgVao;
    /// <summary>
    /// The multisampled render target; EnsureTargets deletes and rebuilds these whenever the render
    /// size changes.
    /// </summary>
    uint msFbo, msColor, msDepth;
    /// <summary>
    /// fbW and fbH hold the size the current targets were built for. samples is the MSAA count
    /// chosen in Init, clamped to the range 0 to 4.
    /// </summary>
    int fbW = 0, fbH = 0, samples;
    Mesh[] meshes = new Mesh[NK];
    /// <summary>
    /// Uniform location cache keyed "program:name", so each lookup reaches the driver once per
    /// program.
    /// </summary>
    Dictionary<string, int> uni = new Dictionary<string, int>();
    /// <summary>
    /// Per-kind instance staging: 20 floats (80 bytes) per instance, matching the stride of
    /// attributes 4 to 8. DrawView doubles an array when it fills.
    /// </summary>
    float[][] inst = new float[NK][];
    /// <summary>
    /// Number of instances packed for each kind in the current view; DrawView resets it at the
    /// start of each view.
    /// </summary>
    int[] instN = new int[NK];
    readonly Settings st;
    /// <summary>
    /// Choreo objects cached by the aspect/height key built in DrawView. Entries are never removed,
    /// so each distinct view shape keeps its own Choreo for the Renderer's lifetime.
    /// </summary>
    Dictionary<int, Choreo> choreos = new Dictionary<int, Choreo>();
    /// <summary>
    /// Single-sample resolve target. hdrTex is sampled with mips by the post program.
    /// </summary>
    uint hdrFbo, hdrTex, postProg;

    /// <summary>
    /// Peak luminance in nits, sent as the post shader's "peak". It caps the HDR output and sets
    /// its soft rolloff; the SDR path ignores it.
    /// </summary>
    public float PeakNits = 2000f;

    public Renderer(Settings s) {
        st = s;
        // Starts each kind with room for 64 instances (64 × 20 floats).
        for (int k = 0; k < NK; k++) inst[k] = new float[64 * 20];
    }

    /// <summary>
    /// Throws instead of returning null, so a missing or misnamed resource fails Init at once with
    /// its name.
    /// </summary>
    static Stream Res(string name) {
        Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        if (s == null) throw new Exception("missing resource " + name);
        return s;
    }

    /// <summary>
    /// Compiles one stage. On failure it throws with up to 8192 characters of the driver's info
    /// log, so GLSL errors surface as exceptions from Init.
    /// </summary>
    uint Shader(uint type, string src) {
        uint sh = GL.CreateShader(type);
        GL.ShaderSource(sh, 1, new string[] { src }, null);
        GL.CompileShader(sh);
        int ok; GL.GetShaderiv(sh, GL.GL_COMPILE_STATUS, out ok);
        if (ok == 0) {
            StringBuilder log = new StringBuilder(8192); int len;
            GL.GetShaderInfoLog(sh, 8192, out len, log);
            throw new Exception("shader compile failed:\n" + log.ToString());
        }
        return sh;
    }

    /// <summary>
    /// Compiles both stages before linking, so a compile error is reported before any link error.
    /// </summary>
    uint Program(string vs, string fs) {
        uint p = GL.CreateProgram();
        GL.AttachShader(p, Shader(GL.GL_VERTEX_SHADER, vs));
        GL.AttachShader(p, Shader(GL.GL_FRAGMENT_SHADER, fs));
        GL.LinkProgram(p);
        int ok; GL.GetProgramiv(p, GL.GL_LINK_STATUS, out ok);
        if (ok == 0) {
            StringBuilder log = new StringBuilder(8192); int len;
            GL.GetProgramInfoLog(p, 8192, out len, log);
            throw new Exception("shader link failed:\n" + log.ToString());
        }
        return p;
    }

    /// <summary>
    /// A location of -1 (uniform absent or removed by the GLSL compiler) is cached like any other;
    /// GL silently ignores uniform calls at -1.
    /// </summary>
    int U(uint prog, string name) {
        string key = prog + ":" + name;
        int loc;
        if (!uni.TryGetValue(key, out loc)) {
            loc = GL.GetUniformLocation(prog, name);
            uni[key] = loc;
        }
        return loc;
    }

    /// <summary>
    /// Locks the bitmap as 32bpp ARGB and uploads level 0. It then builds the full mip chain and
    /// sets trilinear filtering, repeat wrapping and 8× anisotropy. The texture is left bound to
    /// GL_TEXTURE_2D.
    /// </summary>
    uint Texture(Bitmap bmp) {
        uint id; GL.GenTextures(1, out id);
        GL.BindTexture(GL.GL_TEXTURE_2D, id);
        Rectangle r = new Rectangle(0, 0, bmp.Width, bmp.Height);
        BitmapData d = bmp.LockBits(r, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        GL.TexImage2D(GL.GL_TEXTURE_2D, 0, GL.GL_RGBA8, bmp.Width, bmp.Height, 0, 0x80E1, GL.GL_UNSIGNED_BYTE, d.Scan0);
        bmp.UnlockBits(d);
        GL.GenerateMipmap(GL.GL_TEXTURE_2D);
        GL.TexParameteri(GL.GL_TEXTURE_2D, GL.GL_TEXTURE_MIN_FILTER, GL.GL_LINEAR_MIPMAP_LINEAR);
        GL.TexParameteri(GL.GL_TEXTURE_2D, GL.GL_TEXTURE_MAG_FILTER, GL.GL_LINEAR);
        GL.TexParameteri(GL.GL_TEXTURE_2D, GL.GL_TEXTURE_WRAP_S, GL.GL_REPEAT);
        GL.TexParameteri(GL.GL_TEXTURE_2D, GL.GL_TEXTURE_WRAP_T, GL.GL_REPEAT);
        GL.TexParameterf(GL.GL_TEXTURE_2D, GL.GL_TEXTURE_MAX_ANISOTROPY_EXT, 8f);
        return id;
    }

    /// <summary>
    /// The order matters: GL.LoadAll must come before any other GL call. The three programs must
    /// exist before the mesh loop, and samples must be set before the first Draw reaches
    /// EnsureTargets. The object program colours by per-vertex material id. The background program
    /// paints the street procedurally. The post program blooms and grades. All three share the
    /// palette colours c0, c1 and c2 from Choreo.Palette.
    /// </summary>
    public void Init() {
        GL.LoadAll();

        // ------------------------------------------------------ main pass shaders
        objProg = Program(@"#version 330 core
layout(location=0) in vec3 in_pos; layout(location=1) in vec3 in_nrm; layout(location=2) in vec3 in_aux; layout(location=3) in float in_mat;
layout(location=4) in vec4 i0; layout(location=5) in vec4 i1; layout(location=6) in vec4 i2; layout(location=7) in vec4 i3; layout(location=8) in vec4 i4;
uniform mat4 view, proj; uniform float norm, T; uniform int kind;
out vec3 v_nrm; out vec3 v_pos; out vec3 v_obj; out vec3 v_on; out vec3 v_aux; flat out float v_mat; out float v_hue; out float v_w; out float v_a; out float v_t;
void main(){
    vec3 p = in_pos, n = in_nrm;
    float A = i4.z;
    if (kind == 7) p += in_aux*A;
    mat4 M = view*mat4(i0, i1, i2, i3);
    vec4 q = M*vec4(p*norm, 1.0);
    v_pos = q.xyz; v_nrm = mat3(M)*n; v_obj = in_pos; v_on = in_nrm; v_aux = in_aux; v_mat = in_mat; v_hue = i4.x; v_w = i4.y; v_a = A; v_t = i4.w;
    gl_Position = proj*q;
}", @"#version 330 core
#define PI 3.14159265
uniform float T, kick, camD, norm;
uniform int kind;
uniform vec3 c0, c1, c2;
in vec3 v_nrm; in vec3 v_pos; in vec3 v_obj; in vec3 v_on; in vec3 v_aux; flat in float v_mat; in float v_hue; in float v_w; in float v_a; in float v_t;
out vec4 frag;
const vec3 KEY = vec3(0.4472, 0.7454, 0.4969);
const vec3 KEY2 = vec3(-0.62, 0.45, 0.64);
const vec3 WARM = vec3(1.0, 0.86, 0.66);
const vec3 GLD = vec3(1.0, 0.74, 0.25);
// the Mardi Gras trio: justice purple, faith green, power gold
vec3 trio(float s){
    int k = int(floor(fract(s)*3.0));
    if (k == 0) return vec3(0.45, 0.05, 0.75);
    if (k == 1) return vec3(0.04, 0.62, 0.18);
    return vec3(1.0, 0.72, 0.15);
}
vec3 env(vec3 R){
    float y = R.y*0.5 + 0.5;
    vec3 e = mix(c2*0.8, mix(c2*3.0, c0*0.30, 0.45), smoothstep(0.2, 1.0, y)) + c0*0.4*pow(max(R.z, 0.0), 3.0);
    e += WARM*11.0*pow(max(dot(R, KEY), 0.0), 260.0);
    e += c0*4.0*pow(max(dot(R, normalize(vec3(-0.8, 0.1, 0.5))), 0.0), 100.0);
    e += c1*3.5*pow(max(dot(R, normalize(vec3(0.8, -0.1, 0.5))), 0.0), 100.0);
    float a = atan(R.y, R.x)*10.0 + T*0.2;
    e += trio(floor(a/(2.0*PI)*10.0)/3.0 + 0.1)*2.5*smoothstep(0.93, 1.0, cos(a))*smoothstep(0.1, 0.4, R.z);   // parade lights
    return e;
}
vec3 fresnel(vec3 F0, float c){ return F0 + (1.0 - F0)*pow(1.0 - c, 5.0); }
float ggx(float NdH, float a){ float a2 = a*a; float d = NdH*NdH*(a2 - 1.0) + 1.0; return a2/(PI*d*d + 1e-6); }
vec3 light(vec3 N, vec3 V, vec3 L, vec3 lc, vec3 alb, float rough, float metal){
    vec3 H = normalize(L + V);
    float NdL = max(dot(N, L), 0.0), NdV = max(dot(N, V), 1e-3), NdH = max(dot(N, H), 0.0);
    vec3 F0 = mix(vec3(0.04), alb, metal);
    float a = max(rough*rough, 0.002);
    vec3 F = fresnel(F0, max(dot(H, V), 0.0));
    float k = a*0.5;
    float G = (NdL/(NdL*(1.0 - k) + k))*(NdV/(NdV*(1.0 - k) + k));
    vec3 spec = ggx(NdH, a)*F*G/(4.0*NdL*NdV + 1e-4);
    vec3 diff = alb*(1.0 - metal)*(1.0 - F)/PI;
    return (diff + spec)*lc*NdL*PI;
}
vec3 shade(vec3 N, vec3 V, vec3 alb, float rough, float metal){
    vec3 col = vec3(0.0);
    col += light(N, V, KEY, WARM*1.6, alb, rough, metal);
    col += light(N, V, normalize(KEY2), vec3(0.9, 0.85, 1.0)*0.8, alb, rough, metal);
    col += light(N, V, normalize(vec3(-0.6, 0.1, -0.75)), c0*2.2*(1.0 + 1.0*v_w), alb, rough, metal);
    col += light(N, V, normalize(vec3(0.6, -0.4, -0.5)), c1*1.4, alb, rough, metal);
    vec3 F0 = mix(vec3(0.04), alb, metal);
    vec3 F = fresnel(F0, max(dot(N, V), 0.0));
    col += env(reflect(-V, N))*F*pow(1.0 - rough, 2.0);
    col += alb*(1.0 - metal)*mix(c2*2.0, c0*0.5, N.y*0.5 + 0.5)*0.18;
    return col;
}
float h13(vec3 p){ return fract(sin(dot(p, vec3(12.9898, 78.233, 37.719)))*43758.5453); }
float n3(vec3 p){ vec3 i = floor(p), f = fract(p); f = f*f*(3.0 - 2.0*f);
    return mix(mix(mix(h13(i), h13(i + vec3(1,0,0)), f.x), mix(h13(i + vec3(0,1,0)), h13(i + vec3(1,1,0)), f.x), f.y),
               mix(mix(h13(i + vec3(0,0,1)), h13(i + vec3(1,0,1)), f.x), mix(h13(i + vec3(0,1,1)), h13(i + vec3(1,1,1)), f.x), f.y), f.z); }
vec3 glint(vec3 N, vec3 V, float pw, float salt, vec3 tint){
    vec3 R = reflect(-V, N);
    float sp = pow(max(dot(R, KEY), 0.0), pw) + 0.6*pow(max(dot(R, normalize(KEY2)), 0.0), pw);
    float tw = pow(0.5 + 0.5*sin(T*4.0 + dot(N, vec3(40.0, 23.0, 31.0)) + salt*50.0), 10.0);
    return tint*30.0*sp*(1.0 + tw);
}
vec3 glitter(vec3 p, float sc, float dens, vec3 tint){
    vec3 c = floor(p*sc);
    float h = h13(c);
    float on = step(1.0 - dens, h)*pow(0.5 + 0.5*sin(T*3.0 + h*80.0), 16.0);
    return tint*28.0*on;
}
void main(){
    vec3 N = normalize(v_nrm); if (!gl_FrontFacing) N = -N;
    vec3 V = normalize(-v_pos);
    float m = v_mat, nv = max(dot(N, V), 0.0);
    float pulse = 1.0 + 0.8*kick + 0.8*v_w;
    float rim = pow(1.0 - nv, 2.5);
    vec3 col;
    if (m < 0.5) {                                   // mask lacquer: metal-flake colour with gold filigree swirls
        vec3 bc = trio(v_hue*3.0);
        vec3 fl = vec3(h13(floor(v_obj*80.0)), h13(floor(v_obj*80.0) + 3.1), h13(floor(v_obj*80.0) + 7.7)) - 0.5;
        float fil = smoothstep(0.92, 1.0, sin(length(v_obj.xy - vec2(sign(v_obj.x)*0.17, 0.0))*60.0 + atan(v_obj.y, abs(v_obj.x) - 0.17)*3.0));
        vec3 alb = mix(bc, GLD, fil);
        col = shade(normalize(N + 0.15*fl), V, alb, mix(0.25, 0.18, fil), mix(0.5, 1.0, fil)) + bc*rim*1.6*pulse
            + glint(N, V, 180.0, v_hue, mix(bc, vec3(1.0), 0.5))*0.7 + glitter(v_obj, 90.0, 0.06, mix(bc, vec3(1.0), 0.5))*0.35;
    } else if (m < 1.5) {                            // polished gold
        col = shade(N, V, GLD, 0.16, 1.0) + glint(N, V, 110.0, v_hue, vec3(1.0, 0.80, 0.42))*0.9 + c0*rim*0.5*pulse;
    } else if (m < 2.5) {                            // dyed feathers: soft vane with barb lines and an iridescent sheen
        vec3 fc = trio(v_hue*3.0 + floor(v_obj.x*6.0)*0.34);
        float barbs = 0.8 + 0.2*sin(length(v_obj.xy)*220.0 + v_obj.x*40.0);
        vec3 iri = 0.5 + 0.5*cos(6.2831*(nv*1.5 + vec3(0.0, 0.33, 0.67)));
        float back = pow(max(dot(-N, KEY), 0.0), 1.5) + 0.5*rim;
        col = shade(N, V, fc*barbs, 0.6, 0.0) + mix(fc, iri, 0.3)*back*1.2*pulse + fc*0.10;
    } else if (m < 3.5) {                            // cut jewels: emerald, amethyst or topaz, sparkling
        vec3 jc = trio(v_hue*3.0 + 0.34);
        float facet = h13(floor(N*6.0 + 3.0));
        col = jc*(0.4 + 0.6*facet)*(1.0 + kick) + env(reflect(-V, N))*fresnel(vec3(0.08), nv) + glint(N, V, 240.0, v_hue + facet, mix(jc, vec3(1.0), 0.4))*1.4;
    } else if (m < 4.5) {                            // metallic throw beads
        vec3 bc = trio(v_hue*3.0 + 0.67);
        col = shade(N, V, bc, 0.12, 1.0) + glint(N, V, 160.0, v_hue + v_obj.x*7.0, mix(bc, vec3(1.0), 0.5))*1.0 + bc*rim*0.9*pulse;
    } else if (m < 5.5) {                            // king cake: golden braided dough
        col = shade(N, V, mix(vec3(0.80, 0.50, 0.20), vec3(0.55, 0.30, 0.10), n3(v_obj*12.0)), 0.7, 0.0);
    } else if (m < 6.5) {                            // coloured sanding sugar in purple, green and gold sections
        float sec = floor((atan(v_obj.z, v_obj.x)/(2.0*PI) + 0.5)*9.0);
        vec3 sc = trio(sec/3.0 + 0.01);
        col = shade(N, V, sc, 0.55, 0.0) + glitter(v_obj, 110.0, 0.18, mix(sc, vec3(1.0), 0.6))*0.6 + sc*rim*0.5*pulse;
    } else if (m < 7.5) {                            // white icing
        col = shade(N, V, vec3(0.98, 0.96, 0.92), 0.30, 0.0) + glint(N, V, 120.0, v_hue, vec3(1.0))*0.3;
    } else if (m < 8.5) {                            // jester satin: each point its own colour, harlequin diamonds
        vec3 jc = trio(v_aux.x/3.0 + v_hue*0.0 + 0.01);
        vec2 d = vec2(atan(v_obj.z, v_obj.x)*2.0, v_obj.y*8.0);
        float dia = step(0.5, fract((d.x + d.y)*0.5))*0.0 + step(abs(fract(d.x + d.y) - 0.5) + abs(fract(d.x - d.y) - 0.5), 0.5);
        vec3 alb = mix(jc, jc*0.55 + GLD*0.15, dia*0.6);
        col = shade(N, V, alb, 0.35, 0.0) + mix(alb, vec3(1.0), 0.3)*pow(rim, 1.5)*1.2*pulse + glint(N, V, 60.0, v_hue, alb)*0.3;
    } else if (m < 9.5) {                            // brass
        col = shade(N, V, vec3(1.0, 0.80, 0.42), 0.14, 1.0) + glint(N, V, 140.0, v_hue, vec3(1.0, 0.85, 0.55))*1.1 + c0*rim*0.4;
    } else if (m < 10.5) {                           // pearls
        vec3 iri = 0.5 + 0.5*cos(6.2831*(nv*1.2 + vec3(0.0, 0.33, 0.67)));
        col = shade(N, V, vec3(0.96, 0.94, 0.90), 0.2, 0.2) + iri*0.15*rim + glint(N, V, 120.0, v_hue, vec3(1.0))*0.5;
    } else if (m < 11.5) {                           // anodised aluminium doubloon
        vec3 cc = trio(v_hue*3.0 + 0.2);
        col = shade(N, V, cc, 0.22, 1.0) + glint(N, V, 120.0, v_hue, mix(cc, vec3(1.0), 0.5))*0.9 + cc*rim*0.6*pulse;
    } else if (m < 12.5) {                           // velvet
        vec3 vc = trio(v_hue*3.0);
        col = shade(N, V, vc*0.6, 0.85, 0.0) + vc*pow(rim, 1.2)*1.2;
    } else if (m < 13.5) {                           // drum shell: diagonal stripes of the trio
        float st = floor(fract(v_obj.x*3.0 + v_obj.y*3.0)*3.0);
        vec3 alb = trio(st/3.0 + 0.01);
        col = shade(N, V, alb, 0.2, 0.0) + glint(N, V, 160.0, v_hue, vec3(1.0))*0.4 + alb*rim*0.6*pulse;
    } else {                                         // drum head, with a painted gold ring
        float r = length(v_obj.xy);
        vec3 alb = mix(vec3(0.62, 0.60, 0.56), GLD, smoothstep(0.02, 0.0, abs(r - 0.30)));
        alb = mix(alb, trio(v_hue*3.0), smoothstep(0.20, 0.18, r)*0.8);
        col = shade(N, V, alb, 0.5, 0.0) + vec3(1.0, 0.9, 0.7)*0.08*kick;
    }
    float tcode = floor(v_t*0.5), tamt = v_t - tcode*2.0;
    if (tcode > 0.5) {                               // mask quilt: each object washed in its quilt colour
        vec3 tc = tcode < 1.5 ? vec3(0.55, 0.08, 0.85) : tcode < 2.5 ? vec3(1.0, 0.72, 0.15) : tcode < 3.5 ? vec3(0.05, 0.50, 0.18) : vec3(1.0, 0.85, 0.40);
        float lum = dot(col, vec3(0.2627, 0.6780, 0.0593));
        tc = tc*tc;
        float gain = tcode < 1.5 ? 1.9 : tcode < 2.5 ? 1.7 : tcode < 3.5 ? 0.7 : 1.4;
        col = mix(col, (tc*(0.10 + 1.1*lum) + tc*rim*(1.4 + 1.5*v_w))*gain, min(1.0, 1.05*tamt));
    }
    float depth = -v_pos.z;
    col *= mix(1.0, 0.35, smoothstep(camD + 0.8, camD + 3.0, depth));
    frag = vec4(max(col, 0.0), 1.0);     // linear scene light; the post pass grades for SDR or HDR10
}");

        // ------------------------------------------------------ background
        bgProg = Program(@"#version 330 core
void main(){ vec2 p = vec2((gl_VertexID == 1) ? 3.0 : -1.0, (gl_VertexID == 2) ? 3.0 : -1.0); gl_Position = vec4(p, 0.0, 1.0); }", @"#version 330 core
#define PI 3.14159265
uniform vec2 res; uniform float T; uniform vec3 c0, c1, c2;
uniform vec2 off;
out vec4 frag;
float h21(vec2 p){ p = fract(p*vec2(123.34, 456.21)); p += dot(p, p + 45.32); return fract(p.x*p.y); }
float h11(float x){ return fract(sin(x*127.1)*43758.5453); }
vec3 trio(float s){
    int k = int(floor(fract(s)*3.0));
    if (k == 0) return vec3(0.45, 0.05, 0.75);
    if (k == 1) return vec3(0.04, 0.62, 0.18);
    return vec3(1.0, 0.72, 0.15);
}
void main(){
    vec2 fc = gl_FragCoord.xy - off;
    vec2 q = (fc - 0.5*res)/res.y;
    float ar = res.x/res.y;
    vec3 col = mix(c2*2.0 + vec3(0.01, 0.005, 0.02), c2*0.8, smoothstep(-0.30, 0.50, q.y));
    // facades along the street
    float bw = 0.34;
    float bx = (q.x + 10.0)/bw; float bi = floor(bx), fx = fract(bx);
    float roof = 0.30 + 0.10*h11(bi);
    if (q.y < roof) {
        vec3 pastel = mix(vec3(0.55, 0.35, 0.45), vec3(0.35, 0.50, 0.45), h11(bi + 3.0))*0.06 + c2*0.5;
        col = pastel;
        // tall shuttered windows, some lit
        float wx = fract(fx*3.0), wi = floor(fx*3.0);
        for (int f = 0; f < 2; f++) {
            float ff = float(f);
            float y0 = -0.25 + ff*0.30, y1 = y0 + 0.17;
            if (q.y > y0 && q.y < y1 && wx > 0.25 && wx < 0.75) {
                float lit = step(0.55, h11(bi*7.0 + wi*3.0 + ff));
                col = mix(vec3(0.015, 0.04, 0.03), vec3(1.0, 0.66, 0.34)*0.26, lit);
                if (abs(wx - 0.5) < 0.02) col *= 0.4;
            }
            // balcony with iron railing and hanging beads
            float by = y0 - 0.01;
            if (q.y > by - 0.07 && q.y < by && fx > 0.04 && fx < 0.96) {
                float rail = step(0.85, fract(fx*40.0)) + step(abs(q.y - by + 0.003), 0.003) + step(abs(q.y - by + 0.068), 0.003);
                float scroll = step(abs(length(vec2(fract(fx*10.0) - 0.5, (q.y - by + 0.035)*10.0)) - 0.3), 0.04);
                col = mix(col, vec3(0.01, 0.01, 0.012), clamp(rail + scroll, 0.0, 1.0));
            }
            float sag = by - 0.07 - 0.04*sin(PI*fract(fx*2.0));
            float beadline = step(abs(q.y - sag), 0.004)*step(0.5, fract(q.x*180.0));
            col += trio(h11(bi + ff*9.0 + floor(fx*2.0)))*beadline*1.4;
        }
    }
    // gas lamps
    for (int k = 0; k < 5; k++) {
        float fk = float(k);
        vec2 lp = vec2((fk/4.0 - 0.5)*ar*0.95, -0.08);
        col += vec3(1.0, 0.75, 0.40)*0.55*exp(-length(q - lp)*28.0);
        col = mix(col, vec3(1.0, 0.85, 0.55)*2.2, smoothstep(0.016, 0.012, length((q - lp)*vec2(1.0, 0.8))));
        if (abs(q.x - lp.x) < 0.003 && q.y < lp.y - 0.015) col = vec3(0.01);
    }
    // strings of parade lights across the street
    for (int r = 0; r < 2; r++) {
        float fr = float(r);
        float sp = 0.06;
        float xx = q.x + 0.01*T*(fr == 0.0 ? 1.0 : -1.0);
        float idx = floor(xx/sp);
        float yt = 0.40 - 0.10*fr - 0.05*pow(sin(xx*1.4 + fr), 2.0);
        vec2 lq = vec2((fract(xx/sp) - 0.5)*sp, q.y - yt + 0.008);
        float tw = 0.7 + 0.3*sin(T*2.0 + idx*1.3);
        col += trio(idx/3.0 + 0.01)*(exp(-dot(lq, lq)*25000.0)*2.2 + exp(-dot(lq, lq)*2500.0)*0.25)*tw;
    }
    // the street
    if (q.y < -0.36) col = c2*0.7 + vec3(0.015, 0.012, 0.02) + vec3(1.0, 0.7, 0.4)*0.04*smoothstep(-0.5, -0.36, q.y);
    // confetti drifting down
    vec2 g = (q + vec2(0.04*sin(T*0.5 + q.y*6.0), T*0.05))*vec2(24.0, 24.0); vec2 c = floor(g);
    float h = h21(c);
    if (h > 0.90) {
        vec2 f = fract(g) - 0.5 - (vec2(h21(c + 1.1), h21(c + 2.2)) - 0.5)*0.4;
        float ang = T*(1.5 + 2.0*h) + h*20.0;
        vec2 r = mat2(cos(ang), sin(ang), -sin(ang), cos(ang))*f;
        float flip = abs(sin(T*3.0 + h*40.0));
        float pc = step(abs(r.x), 0.10)*step(abs(r.y), 0.05*flip + 0.01);
        col += trio(h21(c + 3.3))*pc*(0.5 + 2.0*pow(flip, 12.0));
    }
    col *= 1.0 - 0.26*dot(q*0.8, q*0.8);
    frag = vec4(col, 1.0);
}");

        // ------------------------------------------------------ HDR post pass: bloom then grading
        postProg = Program(@"#version 330 core
void main(){ vec2 p = vec2((gl_VertexID == 1) ? 3.0 : -1.0, (gl_VertexID == 2) ? 3.0 : -1.0); gl_Position = vec4(p, 0.0, 1.0); }", @"#version 330 core
uniform sampler2D hdr; uniform vec2 outRes; uniform int sdr, flipY; uniform float peak, sat, bloomAmt;
out vec4 frag;
vec2 uv;
vec3 blur(float lod){            // 9-tap tent on a mip level, so the wide glow has no blocky texel edges
    vec2 ts = 1.0/vec2(textureSize(hdr, int(lod)));
    vec3 s = textureLod(hdr, uv, lod).rgb*0.25;
    s += (textureLod(hdr, uv + ts*vec2(1.0, 0.0), lod).rgb + textureLod(hdr, uv - ts*vec2(1.0, 0.0), lod).rgb +
          textureLod(hdr, uv + ts*vec2(0.0, 1.0), lod).rgb + textureLod(hdr, uv - ts*vec2(0.0, 1.0), lod).rgb)*0.125;
    s += (textureLod(hdr, uv + ts, lod).rgb + textureLod(hdr, uv - ts, lod).rgb +
          textureLod(hdr, uv + ts*vec2(1.0, -1.0), lod).rgb + textureLod(hdr, uv - ts*vec2(1.0, -1.0), lod).rgb)*0.0625;
    return s;
}
void main(){
    uv = gl_FragCoord.xy/outRes;
    if (flipY == 1) uv.y = 1.0 - uv.y;
    vec3 col = textureLod(hdr, uv, 0.0).rgb;
    vec3 bloom = blur(3.0)*0.25 + blur(4.5)*0.35 + blur(6.0)*0.40;
    col += bloomAmt*bloom;
    if (sdr == 1) {
        vec3 x = col*1.1;
        x = (x*(2.51*x + 0.03))/(x*(2.43*x + 0.59) + 0.14);
        frag = vec4(pow(clamp(x, 0.0, 1.0), vec3(1.0/2.2)), 1.0);
        return;
    }
    vec3 nits = col*203.0;
    nits = nits/(1.0 + nits/(peak*4.0));
    mat3 m = mat3(0.6274, 0.0691, 0.0164, 0.3293, 0.9195, 0.0880, 0.0433, 0.0114, 0.8956);
    vec3 c = m*nits;
    float Y = dot(c, vec3(0.2627, 0.6780, 0.0593));
    c = max(Y + (c - Y)*sat, 0.0);
    c = min(c, vec3(peak));
    vec3 L = clamp(c/10000.0, 0.0, 1.0);
    const float m1 = 0.1593017578125, m2 = 78.84375, c1 = 0.8359375, c2 = 18.8515625, c3 = 18.6875;
    vec3 Lm = pow(L, vec3(m1));
    frag = vec4(pow((c1 + c2*Lm)/(1.0 + c3*Lm), vec3(m2)), 1.0);
}");

        // ------------------------------------------------------ geometry
        GL.GenVertexArrays(1, out bgVao);
        // Mesh file layout after gzip: a 4-byte tag, an int32 vertex count, a float scale, then
        // Verts × 40 bytes. Each vertex is position, normal and aux (3 floats each) plus one
        // material float. For example, 1000 vertices gives 40000 data bytes.
        for (int k = 0; k < NK; k++) {
            Mesh me = new Mesh();
            using (Stream gzip = new GZipStream(Res(NAMES[k] + ".mesh"), CompressionMode.Decompress))
            using (BinaryReader br = new BinaryReader(gzip)) {
                // A wrong tag throws with the mesh name before any GL objects are created for that
                // kind.
                if (Encoding.ASCII.GetString(br.ReadBytes(4)) != "LOVM") throw new Exception("bad mesh " + NAMES[k]);
                me.Verts = br.ReadInt32();
                // Norm is sent as the "norm" uniform; the vertex shader multiplies mesh positions
                // by it before applying the instance matrix.
                me.Norm = br.ReadSingle();
                byte[] data = br.ReadBytes(me.Verts * 40);

                // The VAO records the attribute layout and the buffer bound for each attribute, so
                // DrawView only needs to bind the VAO.
                GL.GenVertexArrays(1, out me.Vao);
                GL.BindVertexArray(me.Vao);
                GL.GenBuffers(1, out me.Vbo);
                GL.BindBuffer(GL.GL_ARRAY_BUFFER, me.Vbo);
                // The array is pinned so the GC cannot move it while GL copies it; glBufferData
                // copies the data, so the pin is released right away.
                GCHandle pin = GCHandle.Alloc(data, GCHandleType.Pinned);
                GL.BufferData(GL.GL_ARRAY_BUFFER, new IntPtr(data.Length), pin.AddrOfPinnedObject(), GL.GL_STATIC_DRAW);
                pin.Free();
                // Attribute offsets 0, 12, 24 and 36 with stride 40 match the 40-byte vertex:
                // in_pos, in_nrm, in_aux and in_mat.
                GL.EnableVertexAttribArray(0); GL.VertexAttribPointer(0, 3, GL.GL_FLOAT, false, 40, new IntPtr(0));
                GL.EnableVertexAttribArray(1); GL.VertexAttribPointer(1, 3, GL.GL_FLOAT, false, 40, new IntPtr(12));
                GL.EnableVertexAttribArray(2); GL.VertexAttribPointer(2, 3, GL.GL_FLOAT, false, 40, new IntPtr(24));
                GL.EnableVertexAttribArray(3); GL.VertexAttribPointer(3, 1, GL.GL_FLOAT, false, 40, new IntPtr(36));
                // The instance buffer has to be bound now so attributes 4 to 8 capture it. Its
                // storage is allocated and refilled in DrawView for every view.
                GL.GenBuffers(1, out me.InstanceVbo);
                GL.BindBuffer(GL.GL_ARRAY_BUFFER, me.InstanceVbo);
                // Five vec4 attributes at 16-byte offsets in an 80-byte stride, with divisor 1 so
                // they advance once per instance. i0 to i3 are the model matrix columns; i4
                // carries hue, glow, A and tint.
                for (uint a = 0; a < 5; a++) {
                    GL.EnableVertexAttribArray(4 + a);
                    GL.VertexAttribPointer(4 + a, 4, GL.GL_FLOAT, false, 80, new IntPtr(a * 16));
                    GL.VertexAttribDivisor(4 + a, 1);
                }
            }
            meshes[k] = me;
        }
        // Unbinds so no later binding change lands in the last mesh's VAO.
        GL.BindVertexArray(0);

        int mx;
        GL.GetIntegerv(GL.GL_MAX_SAMPLES, out mx);
        // Caps MSAA at 4 samples, or fewer if the driver's maximum is lower.
        samples = Math.Max(0, Math.Min(4, mx));
    }

    /// <summary>
    /// Rebuilds only on the first call or when the render size changes. Draw calls it every frame,
    /// so an unchanged size costs one comparison.
    /// </summary>
    void EnsureTargets(int w, int h) {
        if (w == fbW && h == fbH && msFbo != 0) return;
        if (msFbo != 0) {
            GL.DeleteFramebuffers(1, ref msFbo); GL.DeleteFramebuffers(1, ref hdrFbo);
            GL.DeleteRenderbuffers(1, ref msColor); GL.DeleteRenderbuffers(1, ref msDepth);
            GL.DeleteTextures(1, ref hdrTex);
        }
        fbW = w; fbH = h;
        int s = samples;
        // For example, 5760×1080 (6,220,800 pixels) keeps the full count, while 7680×2160
        // (16,588,800) is held to at most 2 samples.
        if ((long)w * h > 9000000) s = Math.Min(s, 2);   // bound memory on huge spans
        GL.GenRenderbuffers(1, out msColor); GL.BindRenderbuffer(GL.GL_RENDERBUFFER, msColor);
        // Half-float colour keeps values above 1.0, which the bloom and the HDR grading need.
        GL.RenderbufferStorageMultisample(GL.GL_RENDERBUFFER, s, GL.GL_RGBA16F, w, h);
        GL.GenRenderbuffers(1, out msDepth); GL.BindRenderbuffer(GL.GL_RENDERBUFFER, msDepth);
        // Storage for the depth attachment, with the same sample count as the colour buffer so the
        // framebuffer can be complete.
        GL.RenderbufferStorageMultisample(GL.GL_RENDERBUFFER, s, 0x81A6, w, h);
        GL.GenFramebuffers(1, out msFbo); GL.BindFramebuffer(GL.GL_FRAMEBUFFER, msFbo);
        GL.FramebufferRenderbuffer(GL.GL_FRAMEBUFFER, GL.GL_COLOR_ATTACHMENT0, GL.GL_RENDERBUFFER, msColor);
        GL.FramebufferRenderbuffer(GL.GL_FRAMEBUFFER, GL.GL_DEPTH_ATTACHMENT, GL.GL_RENDERBUFFER, msDepth);
        // Throws rather than rendering into an unusable framebuffer.
        if (GL.CheckFramebufferStatus(GL.GL_FRAMEBUFFER) != GL.GL_FRAMEBUFFER_COMPLETE) throw new Exception("MSAA framebuffer incomplete");
        // the resolved HDR scene, with mips for the bloom's wide blur
        GL.GenTextures(1, out hdrTex); GL.BindTexture(GL.GL_TEXTURE_2D, hdrTex);
        // Same size as the multisampled buffer, so the blit in Draw is a 1:1 resolve. No data is
        // uploaded; every frame overwrites level 0.
        GL.TexImage2D(GL.GL_TEXTURE_2D, 0, GL.GL_RGBA16F, w, h, 0, GL.GL_RGBA, GL.GL_FLOAT, IntPtr.Zero);
        // Allocates the mip chain so the post shader's textureLod reads at levels 3 to 6 hit
        // existing levels. Draw regenerates them each frame after the resolve.
        GL.GenerateMipmap(GL.GL_TEXTURE_2D);
        GL.TexParameteri(GL.GL_TEXTURE_2D, GL.GL_TEXTURE_MIN_FILTER, GL.GL_LINEAR_MIPMAP_LINEAR);
        GL.TexParameteri(GL.GL_TEXTURE_2D, GL.GL_TEXTURE_MAG_FILTER, GL.GL_LINEAR);
        GL.TexParameteri(GL.GL_TEXTURE_2D, GL.GL_TEXTURE_WRAP_S, GL.GL_CLAMP_TO_EDGE);
        GL.TexParameteri(GL.GL_TEXTURE_2D, GL.GL_TEXTURE_WRAP_T, GL.GL_CLAMP_TO_EDGE);
        // FboForTexture leaves framebuffer 0 bound, so nothing stays bound to msFbo after a
        // rebuild.
        hdrFbo = FboForTexture(hdrTex);
    }

    /// <summary>
    /// Creates a framebuffer with tex as colour attachment 0, throws if it is incomplete, and
    /// restores framebuffer 0. The caller owns the returned framebuffer.
    /// </summary>
    public uint FboForTexture(uint tex) {
        uint f; GL.GenFramebuffers(1, out f);
        GL.BindFramebuffer(GL.GL_FRAMEBUFFER, f);
        GL.FramebufferTexture2D(GL.GL_FRAMEBUFFER, GL.GL_COLOR_ATTACHMENT0, GL.GL_TEXTURE_2D, tex, 0);
        if (GL.CheckFramebufferStatus(GL.GL_FRAMEBUFFER) != GL.GL_FRAMEBUFFER_COMPLETE) throw new Exception("output framebuffer incomplete");
        GL.BindFramebuffer(GL.GL_FRAMEBUFFER, 0);
        return f;
    }

    /// <summary>
    /// Allocates w×h storage with no initial data and linear filtering without mips, which keeps a
    /// single-level texture complete. It leaves the new texture bound on the active unit.
    /// </summary>
    public static uint MakeTexture(int w, int h, uint ifmt, uint fmt, uint type) {
        uint t; GL.GenTextures(1, out t); GL.BindTexture(GL.GL_TEXTURE_2D, t);
        GL.TexImage2D(GL.GL_TEXTURE_2D, 0, (int)ifmt, w, h, 0, fmt, type, IntPtr.Zero);
        GL.TexParameteri(GL.GL_TEXTURE_2D, GL.GL_TEXTURE_MIN_FILTER, GL.GL_LINEAR);
        GL.TexParameteri(GL.GL_TEXTURE_2D, GL.GL_TEXTURE_MAG_FILTER, GL.GL_LINEAR);
        return t;
    }

    /// <summary>
    /// w and h are the output size. vps are view rectangles in output pixels. scale sets the
    /// internal render size. target is the framebuffer to grade into. hdr selects PQ output over
    /// the SDR curve, and flipY mirrors the sampling vertically.
    /// </summary>
    public void Draw(int w, int h, List<Rectangle> vps, double t, uint target, float scale,
            bool hdr, bool flipY) {
        // For example, w=1920 and scale=0.5 give rw=960; the floor of 2 keeps tiny or zero scales
        // from producing an empty target.
        int rw = Math.Max(2, (int)(w * scale)), rh = Math.Max(2, (int)(h * scale));
        EnsureTargets(rw, rh);
        GL.BindFramebuffer(GL.GL_FRAMEBUFFER, msFbo);
        GL.Viewport(0, 0, rw, rh);
        GL.ClearColor(0f, 0f, 0f, 1f);
        GL.Clear(GL.GL_COLOR_BUFFER_BIT | GL.GL_DEPTH_BUFFER_BIT);
        // The scissor keeps each view's drawing, including the backdrop's oversized triangle,
        // inside its own rectangle of the shared target.
        GL.Enable(GL.GL_SCISSOR_TEST);
        foreach (var vp in vps) {
            // Each corner is scaled and truncated on its own, so neighbouring views share their
            // edge. With scale 0.75, a view ending at 960 and one starting at 960 both map to 720,
            // leaving no gap.
            int x = (int)(vp.X * scale), y = (int)(vp.Y * scale);
            int x2 = (int)((vp.X + vp.Width) * scale), y2 = (int)((vp.Y + vp.Height) * scale);
            GL.Viewport(x, y, x2 - x, y2 - y);
            GL.Scissor(x, y, x2 - x, y2 - y);
            DrawView(x, y, x2 - x, y2 - y, t);
        }
        GL.Disable(GL.GL_SCISSOR_TEST);

        // scene is linear FP16 in scene-white units: resolve, mip, blur, grade (SDR or PQ for HDR10)
        GL.BindFramebuffer(GL.GL_READ_FRAMEBUFFER, msFbo);
        GL.BindFramebuffer(GL.GL_DRAW_FRAMEBUFFER, hdrFbo);
        // Resolves the samples into level 0 of hdrTex at the same size.
        GL.BlitFramebuffer(0, 0, rw, rh, 0, 0, rw, rh, GL.GL_COLOR_BUFFER_BIT, 0x2600);
        GL.ActiveTexture(GL.GL_TEXTURE0);
        GL.BindTexture(GL.GL_TEXTURE_2D, hdrTex);
        // Rebuilds the mips from the freshly resolved level 0, so the bloom reads this frame and
        // not the last one.
        GL.GenerateMipmap(GL.GL_TEXTURE_2D);
        GL.BindFramebuffer(GL.GL_FRAMEBUFFER, target);
        // The output can differ in size from the render target; the post shader takes uv =
        // gl_FragCoord / outRes, so the whole texture stretches over the full w×h.
        GL.Viewport(0, 0, w, h);
        // The post triangle has to cover every pixel regardless of depth, so the depth test is
        // turned off.
        GL.Disable(GL.GL_DEPTH_TEST);
        // The post shader adds bloom from 9-tap tent blurs at mip levels 3, 4.5 and 6, weighted
        // 0.25, 0.35 and 0.40. SDR goes through a rational filmic curve and 1/2.2 gamma. HDR maps
        // 1.0 to 203 nits and rolls off as nits/(1+nits/(4·peak)). With peak 2000, white becomes
        // 203/1.025 ≈ 198 nits. It then applies a colour matrix and saturation, clamps to peak,
        // and PQ-encodes nits/10000.
        GL.UseProgram(postProg);
        GL.Uniform1i(U(postProg, "hdr"), 0);
        GL.Uniform2f(U(postProg, "outRes"), w, h);
        GL.Uniform1i(U(postProg, "sdr"), hdr ? 0 : 1);
        GL.Uniform1i(U(postProg, "flipY"), flipY ? 1 : 0);
        GL.Uniform1f(U(postProg, "peak"), PeakNits);
        // Scales chroma around luminance; only the HDR branch uses it.
        GL.Uniform1f(U(postProg, "sat"), 1.28f);
        // Bloom strength is 0.08 plus 0.05 × Choreo.Beat(t), so it pulses with the beat.
        GL.Uniform1f(U(postProg, "bloomAmt"), 0.08f + 0.05f * Choreo.Beat((float)t));
        GL.BindVertexArray(bgVao);
        GL.DrawArrays(GL.GL_TRIANGLES, 0, 3);
        GL.BindVertexArray(0);
    }

    /// <summary>
    /// ox and oy give the view's origin in render-target pixels; the background shader subtracts
    /// them so its pattern is laid out per view.
    /// </summary>
    void DrawView(int ox, int oy, int w, int h, double t) {
        float aspect = (float)w / Math.Max(1, h);
        // The cache key is aspect in thousandths × 1000 plus h/8, capped at 999. For w=960, h=540:
        // round(1777.8)=1778 → 1,778,000 + 67 = 1,778,067. Views with the same aspect and height
        // within 8 pixels share one Choreo.
        int ck = (int)Math.Round(aspect * 1000) * 1000 + Math.Min(999, h / 8);
        Choreo ch;
        if (!choreos.TryGetValue(ck, out ch)) { ch = new Choreo(aspect, st); choreos[ck] = ch; }
        // Nine floats, read as three RGB colours c0, c1 and c2 for both programs.
        float[] pal = ch.Palette(t);
        // n is how many entries of P to use; strength scales the camera sway below.
        Pose[] P; float strength; int n = ch.Evaluate(t, out P, out strength);

        // ---------- background
        GL.Disable(GL.GL_DEPTH_TEST);
        // The background shader works in q, pixel coordinates centred on the view and divided by
        // its height. It layers a gradient sky, facades with windows and balconies, five gas
        // lamps, two drifting strings of lights, the street below q.y = -0.36, falling confetti
        // and a vignette.
        GL.UseProgram(bgProg);
        GL.Uniform2f(U(bgProg, "res"), w, h);
        GL.Uniform2f(U(bgProg, "off"), ox, oy);
        // T wraps at 10000 seconds so the float passed to the shaders keeps enough precision for
        // smooth sine animation.
        GL.Uniform1f(U(bgProg, "T"), (float)(t % 10000.0));
        GL.Uniform3f(U(bgProg, "c0"), pal[0], pal[1], pal[2]);
        GL.Uniform3f(U(bgProg, "c1"), pal[3], pal[4], pal[5]);
        GL.Uniform3f(U(bgProg, "c2"), pal[6], pal[7], pal[8]);
        GL.BindVertexArray(bgVao);
        GL.DrawArrays(GL.GL_TRIANGLES, 0, 3);

        // ---------- camera: an aerial crane passing gently
        float f = (float)t;
        float camDist = Choreo.CAM_D;
        // The eye sways by up to 1.1·strength in x and 0.6·strength in y and backs off by
        // 0.3·strength; strength 0 leaves it fixed at (0, 0, camDist).
        V3 eye = new V3(1.1f * strength * (float)Math.Sin(f * 0.23), 0.6f * strength * (float)Math.Sin(f * 0.17 + 1.0), camDist + 0.3f * strength);
        float[] view = M4.LookAt(eye, new V3(0, 0, 0), new V3(0, 1, 0));
        // The field of view is 2·atan(1/camDist), so the z=0 plane spans y from -1 to 1 at the
        // look-at point.
        float[] proj = M4.Perspective(2f * (float)Math.Atan2(1.0, camDist), aspect, 0.1f, 30f);
        // The combined matrix is used only for the CPU cull; the shaders get view and proj
        // separately.
        float[] VP = M4.Mul(proj, view);

        // Only the counters reset; the arrays keep their grown capacity across views and frames.
        for (int k = 0; k < NK; k++) instN[k] = 0;
        for (int i = 0; i < n; i++) {
            Pose q = P[i];
            // Poses scaled to near zero are skipped before any culling or packing.
            if (q.S < 0.001f) continue;
            int k = ch.Kind[i];
            // The final uniform scale is the pose scale times the size for that kind.
            float s = q.S * ch.KindSize(k);
            // CPU frustum cull
            float cx = VP[0] * q.P.X + VP[4] * q.P.Y + VP[8] * q.P.Z + VP[12];
            // Clip coordinates of the pose centre, indexed column-major.
            float cy = VP[1] * q.P.X + VP[5] * q.P.Y + VP[9] * q.P.Z + VP[13];
            float cw = VP[3] * q.P.X + VP[7] * q.P.Y + VP[11] * q.P.Z + VP[15];
            // cw tracks the view depth; centres behind the eye or closer than 0.15 are dropped.
            if (cw < 0.15f) continue;
            // The NDC bound widens by a term proportional to s/cw, and x is divided by aspect. For
            // s=0.2 at cw=camDist, margin = 1 + 2.6·0.2·1.6 = 1.832.
            float marginX = 1f + 2.6f * s * 1.6f / cw * camDist / aspect;
            float margin = 1f + 2.6f * s * 1.6f / cw * camDist;   // generous: verts may lean/flutter beyond node bounds
            if (Math.Abs(cx / cw) > marginX) continue;
            if (Math.Abs(cy / cw) > margin) continue;

            // Doubles when the next instance would not fit; the 65th instance grows 1280 floats to
            // 2560.
            if (inst[k].Length < (instN[k] + 1) * 20) Array.Resize(ref inst[k], inst[k].Length * 2);
            float[] buf = inst[k];
            int o = instN[k] * 20;
            Q r = q.R;
            // Standard quaternion-to-matrix terms; the result is a pure rotation only if q.R has
            // unit length.
            float xx = r.X * r.X, yy = r.Y * r.Y, zz = r.Z * r.Z;
            float xy = r.X * r.Y, xz = r.X * r.Z, yz = r.Y * r.Z, wx = r.W * r.X, wy = r.W * r.Y, wz = r.W * r.Z;
            // model = T(P) * R * diag(s): columns here are model columns
            buf[o + 0] = (1 - 2 * (yy + zz)) * s; buf[o + 1] = 2 * (xy + wz) * s; buf[o + 2] = 2 * (xz - wy) * s; buf[o + 3] = 0;
            buf[o + 4] = 2 * (xy - wz) * s; buf[o + 5] = (1 - 2 * (xx + zz)) * s; buf[o + 6] = 2 * (yz + wx) * s; buf[o + 7] = 0;
            buf[o + 8] = 2 * (xz + wy) * s; buf[o + 9] = 2 * (yz - wx) * s; buf[o + 10] = (1 - 2 * (xx + yy)) * s; buf[o + 11] = 0;
            buf[o + 12] = q.P.X; buf[o + 13] = q.P.Y; buf[o + 14] = q.P.Z; buf[o + 15] = 1;
            // Hue steps by 0.618 per pose index, so neighbours get distinct colours: i=1 → 0.618,
            // i=2 → 0.236, i=3 → 0.854. Glow drives rim and pulse, A drives the kind-7
            // displacement, and Tint packs the tint code and amount.
            buf[o + 16] = (i * 0.618f) % 1f; buf[o + 17] = q.Glow; buf[o + 18] = q.A; buf[o + 19] = q.Tint;
            instN[k]++;
        }

        // ---------- main pass
        GL.Enable(GL.GL_DEPTH_TEST); GL.DepthFunc(GL.GL_LEQUAL);
        // The vertex shader scales mesh positions by norm, then applies view × instance matrix;
        // kind 7 is first displaced by in_aux × A. The fragment shader picks its material from
        // in_mat at half-integer thresholds. It then decodes tint as code = floor(v_t/2) and
        // amount = v_t − 2·code, so 5.5 gives code 2 with a full wash. Depths beyond camD + 0.8
        // fade to 0.35 brightness by camD + 3.
        GL.UseProgram(objProg);
        GL.UniformMatrix4fv(U(objProg, "view"), 1, false, view);
        GL.UniformMatrix4fv(U(objProg, "proj"), 1, false, proj);
        GL.Uniform1f(U(objProg, "T"), (float)(t % 10000.0));
        // kick is 0.3 × Choreo.Beat(t); the object shader adds it to pulse and to the jewel and
        // drum-head brightness.
        GL.Uniform1f(U(objProg, "kick"), 0.3f * Choreo.Beat((float)t));
        GL.Uniform1f(U(objProg, "camD"), camDist);
        GL.Uniform3f(U(objProg, "c0"), pal[0], pal[1], pal[2]);
        GL.Uniform3f(U(objProg, "c1"), pal[3], pal[4], pal[5]);
        GL.Uniform3f(U(objProg, "c2"), pal[6], pal[7], pal[8]);
        // One instanced draw per kind that has any instances; empty kinds skip both the upload and
        // the draw.
        for (int k = 0; k < NK; k++) {
            if (instN[k] == 0) continue;
            Mesh me = meshes[k];
            GL.BindVertexArray(me.Vao);
            // This rebinding only selects the upload target. The VAO already remembers InstanceVbo for
            // attributes 4 to 8.
            GL.BindBuffer(GL.GL_ARRAY_BUFFER, me.InstanceVbo);
            GCHandle pin = GCHandle.Alloc(inst[k], GCHandleType.Pinned);
            // Each view reallocates exactly instN × 80 bytes; stream usage suits data rewritten
            // every view.
            GL.BufferData(GL.GL_ARRAY_BUFFER, new IntPtr(instN[k] * 80), pin.AddrOfPinnedObject(), GL.GL_STREAM_DRAW);
            pin.Free();
            GL.Uniform1i(U(objProg, "kind"), k);
            GL.Uniform1f(U(objProg, "norm"), me.Norm);
            // Non-indexed triangles, me.Verts vertices per instance.
            GL.DrawArraysInstanced(GL.GL_TRIANGLES, 0, me.Verts, instN[k]);
        }
        GL.BindVertexArray(0);
    }

    /// <summary>
    /// Reads w×h RGBA bytes from fbo into a 32bpp Bitmap; the rows are packed tightly (alignment
    /// 1).
    /// </summary>
    public Bitmap ReadBack(uint fbo, int w, int h) {
        GL.BindFramebuffer(GL.GL_READ_FRAMEBUFFER, fbo);
        GL.PixelStorei(GL.GL_PACK_ALIGNMENT, 1);
        Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        BitmapData d = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        GL.ReadPixels(0, 0, w, h, 0x80E1, GL.GL_UNSIGNED_BYTE, d.Scan0);
        bmp.UnlockBits(d);
        // Rotate180FlipX is a vertical flip, turning GL's bottom-up rows into the Bitmap's
        // top-down order.
        bmp.RotateFlip(RotateFlipType.Rotate180FlipX);
        return bmp;
    }
}

} // namespace
