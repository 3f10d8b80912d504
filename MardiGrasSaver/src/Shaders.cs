/*
 * Holds GLSL 3.30 source text for three passes: instanced scene objects, a full-screen street
 * backdrop, and a post pass that turns a linear-light texture into SDR or PQ output. The object
 * and background fragment shaders write unclamped linear light, and the post shader reads that
 * light through the sampler hdr, so all three share one colour scale. Both scene fragment shaders
 * take the time T and the palette c0, c1, c2, and each carries its own identical trio function.
 * Attributes i0 to i4 of the object pass carry each object's model matrix and its hue, weight,
 * amount and tint values.
 */
namespace MardiGrasSaver
{
    /// <summary>
    /// In PostFS the bloom reads mip levels 3, 4.5 and 6 through textureLod, so the scene texture
    /// needs mipmaps built before the post pass runs. The HDR shoulder is nits/(1 + nits/(4*peak)):
    /// with peak 1000, a linear value of 1.0 gives 203 nits, which becomes 203/1.05075, about 193.
    /// The matrix then converts Rec.709 to BT.2020 primaries. sat scales distance from the BT.2020
    /// luminance, and the result is capped at peak before the ST 2084 curve. That curve maps 10000
    /// nits to 1.0.
    /// </summary>
    static class Shaders
    {
        /// <summary>
        /// The model matrix is built from the columns i0 to i3 and pre-multiplied by view, so v_pos
        /// and v_nrm are in view space with the camera at the origin. The position is scaled by
        /// norm before the model matrix applies. The normal uses only the upper 3x3 of that
        /// product, and the fragment shader normalizes it. For kind 7 the vertex is first pushed
        /// along in_aux by i4.z: with in_aux (0, 0.2, 0) and i4.z 0.5, it moves 0.1 in y before
        /// scaling. v_mat is flat so the material index never blends across a triangle.
        /// </summary>
        public const string ObjVS = @"#version 330 core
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
}";

        /// <summary>
        /// The material comes from v_mat compared against half-integer thresholds, so 0 is lacquer,
        /// 13 is drum shell, and anything at 13.5 or above is drum head. trio picks purple, green
        /// or gold from the third of fract(s) it falls in: v_hue 0.5 gives s 1.5, fract 0.5, so
        /// green. shade sums four GGX/Schlick lights, a Fresnel-weighted env reflection scaled by
        /// (1-rough)^2, and a small ambient term. v_t packs tint code*2 plus amount: 4.6 gives code
        /// 2, which is gold, blended at min(1, 0.63). Past camD+0.8 the depth fade dims the colour
        /// down to 0.35.
        /// </summary>
        public const string ObjFS = @"#version 330 core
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
}";

        /// <summary>
        /// Builds one oversized triangle from gl_VertexID alone, with no vertex buffer. Vertices 0,
        /// 1 and 2 land at (-1,-1), (3,-1) and (-1,3), so the triangle covers the whole clip
        /// square. A three-vertex draw fills the screen this way.
        /// </summary>
        public const string BgVS = @"#version 330 core
void main(){ vec2 p = vec2((gl_VertexID == 1) ? 3.0 : -1.0, (gl_VertexID == 2) ? 3.0 : -1.0); gl_Position = vec4(p, 0.0, 1.0); }";

        /// <summary>
        /// off shifts gl_FragCoord into a viewport of size res. q is then centred and divided by
        /// height, so q.y runs from -0.5 to 0.5 and q.x spans plus or minus half the aspect ratio.
        /// Facades are columns 0.34 wide, each with its own hashed roof between 0.30 and 0.40,
        /// three windows across, and two floors whose lit windows pass step(0.55, h). The two light
        /// strings scroll in opposite directions at 0.01*T. The street below q.y -0.36 overwrites
        /// anything drawn earlier, including lamp posts. Confetti appears in grid cells whose hash
        /// exceeds 0.90, and a radial vignette finishes the frame.
        /// </summary>
        public const string BgFS = @"#version 330 core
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
}";

        // Everything is rendered in linear scene light. Unless sdr is set, the
        // G2084/BT.2020 path below runs (Rec.709 primaries, 203-nit reference white, soft shoulder at
        // the panel's peak); otherwise the same light goes through ACES and gamma 2.2 to SDR.
        public const string PostFS = @"#version 330 core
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
}";
    }
}
