/*
 * Holds the GLSL 3.30 sources for three programs: a full-screen backdrop (BgVS with BgFS),
 * instanced scene objects (ObjVS with ObjFS), and a post pass (PostFS) that reads linear HDR light
 * from the hdr texture and encodes it for SDR or HDR10 output. The object stages share uniform
 * names such as T, kind and norm, which the host sets on the linked program. ObjVS passes
 * per-instance hue, weight, deformation amount and quilt code to ObjFS through its outputs.
 * Colours stay unclamped above 1.0 until PostFS, so bloom and bright highlights keep their range.
 */
namespace DinoSaver {
// ---- shaders ----

internal static class Shaders {
    /// <summary>
    /// Attributes 4 to 7 are the columns of each instance's model matrix, and i4 packs hue in x
    /// plus the values passed on as v_w (y), the deformation amount A (z) and v_t (w). For kind 0
    /// to 3, a vertex whose in_aux.z magnitude exceeds 0.5 swings its xy by in_aux.xy times a sine
    /// whose phase comes from hue*40; other vertices, and all vertices of kind 4 and 9, move by
    /// in_aux*A. For kind 6, a vertex with in_aux.x above 0.5 hops on a parabola that peaks at f =
    /// 0.5 with a rise of 1.5*0.5*0.5 = 0.375. Positions are scaled by norm before the model and
    /// view matrices, so later stages work in view space.
    /// </summary>
    public const string ObjVS = @"#version 330 core
layout(location=0) in vec3 in_pos; layout(location=1) in vec3 in_nrm; layout(location=2) in vec3 in_aux; layout(location=3) in float in_mat;
layout(location=4) in vec4 i0; layout(location=5) in vec4 i1; layout(location=6) in vec4 i2; layout(location=7) in vec4 i3; layout(location=8) in vec4 i4;
uniform mat4 view, proj; uniform float norm, T; uniform int kind;
out vec3 v_nrm; out vec3 v_pos; out vec3 v_obj; out vec3 v_on; out vec3 v_aux; flat out float v_mat; out float v_hue; out float v_w; out float v_a; out float v_t;
void main(){
    vec3 p = in_pos, n = in_nrm;
    float A = i4.z, ph = i4.x*40.0;
    if (kind <= 3) {
        if (abs(in_aux.z) > 0.5) p.xy += in_aux.xy*sin(T*3.2 + ph)*sign(in_aux.z);
        else p += in_aux*A;
    } else if (kind == 4 || kind == 9) {
        p += in_aux*A;
    } else if (kind == 6 && in_aux.x > 0.5) {
        float f = fract(T*0.42 + in_aux.y);
        p.y += 1.5*f*(1.0 - f);
        p.x += in_aux.z*0.30*sin(3.14159*f);
    }
    mat4 M = view*mat4(i0, i1, i2, i3);
    vec4 q = M*vec4(p*norm, 1.0);
    v_pos = q.xyz; v_nrm = mat3(M)*n; v_obj = in_pos; v_on = in_nrm; v_aux = in_aux; v_mat = in_mat; v_hue = i4.x; v_w = i4.y; v_a = A; v_t = i4.w;
    gl_Position = proj*q;
}";

    /// <summary>
    /// Lighting uses fixed view-space directions, KEY, KEY2 and two lights tinted by c1 and c0, so
    /// the sun keeps its place relative to the camera. Back faces flip their normal, so thin meshes
    /// shade from both sides. The flat v_mat selects one material by half-integer bands, and
    /// anything above 15.5 falls to dark gloss. hide() picks one of six palettes from fract(hue*3 +
    /// kind*0.37)*6. v_t splits into tcode = floor(v_t/2) and tamt: for v_t = 5.4, code 2 and
    /// amount 1.4 give min(1, 1.47) = 1, which replaces the colour fully, while code 0 leaves it
    /// untouched.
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
const vec3 SUNC = vec3(1.0, 0.86, 0.62);
// dinosaur hides: base and stripe colours
void hide(float s, out vec3 base, out vec3 stripe){
    int k = int(floor(fract(s)*6.0));
    if (k == 0) { base = vec3(0.10, 0.48, 0.08); stripe = vec3(0.02, 0.16, 0.03); }
    else if (k == 1) { base = vec3(0.03, 0.42, 0.38); stripe = vec3(0.01, 0.12, 0.18); }
    else if (k == 2) { base = vec3(0.85, 0.34, 0.04); stripe = vec3(0.30, 0.06, 0.02); }
    else if (k == 3) { base = vec3(0.34, 0.10, 0.55); stripe = vec3(0.10, 0.02, 0.24); }
    else if (k == 4) { base = vec3(0.55, 0.55, 0.06); stripe = vec3(0.18, 0.24, 0.02); }
    else { base = vec3(0.12, 0.28, 0.75); stripe = vec3(0.02, 0.06, 0.25); }
}
vec3 env(vec3 R){
    float y = R.y*0.5 + 0.5;
    vec3 horizon = mix(c1, vec3(1.0, 0.55, 0.2), 0.5)*0.55;
    vec3 e = mix(c2*0.5 + vec3(0.03, 0.02, 0.01), mix(horizon, c0*0.5, smoothstep(0.55, 1.0, y)), smoothstep(0.25, 0.6, y));
    e += SUNC*12.0*pow(max(dot(R, KEY), 0.0), 260.0);
    e += c1*3.0*pow(max(dot(R, normalize(vec3(-0.8, 0.15, 0.5))), 0.0), 60.0);
    e += c0*1.5*pow(max(dot(R, normalize(vec3(0.8, 0.0, 0.5))), 0.0), 60.0);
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
    col += light(N, V, KEY, SUNC*1.7, alb, rough, metal);
    col += light(N, V, normalize(KEY2), vec3(0.80, 0.95, 0.85)*0.8, alb, rough, metal);
    col += light(N, V, normalize(vec3(-0.6, 0.1, -0.75)), c1*2.2*(1.0 + 1.0*v_w), alb, rough, metal);
    col += light(N, V, normalize(vec3(0.6, -0.4, -0.5)), c0*1.3, alb, rough, metal);
    vec3 F0 = mix(vec3(0.04), alb, metal);
    vec3 F = fresnel(F0, max(dot(N, V), 0.0));
    col += env(reflect(-V, N))*F*pow(1.0 - rough, 2.0);
    col += alb*(1.0 - metal)*mix(c2*2.0, c0*0.6, N.y*0.5 + 0.5)*0.22;
    return col;
}
float h13(vec3 p){ return fract(sin(dot(p, vec3(12.9898, 78.233, 37.719)))*43758.5453); }
float n3(vec3 p){ vec3 i = floor(p), f = fract(p); f = f*f*(3.0 - 2.0*f);
    return mix(mix(mix(h13(i), h13(i + vec3(1,0,0)), f.x), mix(h13(i + vec3(0,1,0)), h13(i + vec3(1,1,0)), f.x), f.y),
               mix(mix(h13(i + vec3(0,0,1)), h13(i + vec3(1,0,1)), f.x), mix(h13(i + vec3(0,1,1)), h13(i + vec3(1,1,1)), f.x), f.y), f.z); }
// a hot specular glint off the sun that reaches the 2000-nit peak; tint keeps it coloured
vec3 glint(vec3 N, vec3 V, float pw, float salt, vec3 tint){
    vec3 R = reflect(-V, N);
    float sp = pow(max(dot(R, KEY), 0.0), pw) + 0.5*pow(max(dot(R, normalize(KEY2)), 0.0), pw);
    float tw = pow(0.5 + 0.5*sin(T*4.0 + dot(N, vec3(40.0, 23.0, 31.0)) + salt*50.0), 10.0);
    return tint*30.0*sp*(1.0 + tw);
}
vec3 glitter(vec3 p, float sc, float dens, vec3 tint){
    vec3 c = floor(p*sc);
    float h = h13(c);
    float on = step(1.0 - dens, h)*pow(0.5 + 0.5*sin(T*3.0 + h*80.0), 16.0);
    return tint*28.0*on;
}
vec3 lavaCol(vec3 p, float heat){
    float fl = n3(p*7.0 + vec3(0.0, -T*0.6, T*0.2))*0.6 + n3(p*17.0 - vec3(T*0.3, T*0.9, 0.0))*0.4;
    float hot = smoothstep(0.35, 0.85, fl);
    vec3 c = mix(vec3(0.75, 0.06, 0.01), vec3(1.0, 0.42, 0.03), hot);
    return c*(1.6 + 2.6*hot*hot)*heat + vec3(1.0, 0.72, 0.25)*pow(hot, 6.0)*4.0*heat;
}
void main(){
    vec3 N = normalize(v_nrm); if (!gl_FrontFacing) N = -N;
    vec3 V = normalize(-v_pos);
    float m = v_mat, nv = max(dot(N, V), 0.0);
    float pulse = 1.0 + 0.8*kick + 0.8*v_w;
    float rim = pow(1.0 - nv, 2.5);
    vec3 hb, hs; hide(v_hue*3.0 + float(kind)*0.37, hb, hs);
    vec3 col;
    if (m < 0.5) {                                   // scaly hide: pebbly scales, stripes along the back, a warm rim
        vec3 sc = v_obj*58.0;
        float cell = h13(floor(sc));
        vec3 bump = vec3(h13(floor(sc) + 1.3), h13(floor(sc) + 4.1), h13(floor(sc) + 7.9)) - 0.5;
        vec3 Ns = normalize(N + 0.22*bump);
        float st = smoothstep(0.35, 0.75, sin(v_obj.x*13.0 + 2.0*n3(v_obj*4.0) + v_hue*20.0))*smoothstep(-0.1, 0.5, v_on.y);
        vec3 alb = mix(hb, hs, st*0.85)*(0.82 + 0.3*cell);
        col = shade(Ns, V, alb, 0.55, 0.0) + mix(hb, c1, 0.4)*rim*1.3*pulse + glint(Ns, V, 90.0, v_hue + cell, mix(hb, vec3(1.0), 0.6))*0.10*step(0.7, cell);
    } else if (m < 1.5) {                            // pale belly with soft cross-banding
        float band = 0.9 + 0.1*sin(v_obj.x*60.0);
        vec3 alb = mix(vec3(0.92, 0.80, 0.55), hb, 0.18)*band;
        col = shade(N, V, alb, 0.6, 0.0) + mix(hb, c1, 0.5)*rim*0.6*pulse;
    } else if (m < 2.5) {                            // ivory horn and beak, darker at the base, glossy tip
        vec3 alb = mix(vec3(0.95, 0.88, 0.68), vec3(0.55, 0.42, 0.28), 0.5 + 0.5*sin(v_obj.x*25.0 + v_obj.y*18.0));
        col = shade(N, V, alb, 0.30, 0.0) + glint(N, V, 120.0, v_hue, vec3(1.0, 0.92, 0.75))*0.5 + c1*rim*0.5*pulse;
    } else if (m < 3.5) {                            // glowing amber eye with a sparkle
        col = vec3(1.0, 0.52, 0.04)*(2.0 + 1.5*kick + 0.8*v_w) + glint(N, V, 200.0, v_hue, vec3(1.0, 0.95, 0.85))*1.2;
    } else if (m < 4.5) {                            // teeth
        col = shade(N, V, vec3(0.97, 0.95, 0.88), 0.22, 0.0) + glint(N, V, 150.0, v_hue, vec3(1.0))*0.5;
    } else if (m < 5.5) {                            // back plates and frills: hot gradient, glowing with each stomp
        float h = fract(v_obj.y*1.5 + v_obj.x*0.6);
        vec3 pc = mix(vec3(1.0, 0.28, 0.03), vec3(1.0, 0.10, 0.40), smoothstep(0.2, 0.9, h));
        float wave = pow(0.5 + 0.5*sin(v_obj.x*9.0 - T*3.0), 6.0);
        col = shade(N, V, pc, 0.35, 0.0) + pc*(0.35 + 1.4*kick + 0.9*v_w + 1.2*wave) + glint(N, V, 80.0, v_hue, mix(pc, vec3(1.0), 0.4))*0.4;
    } else if (m < 6.5) {                            // wing membrane: thin skin glowing where the sun shines through
        float veins = smoothstep(0.88, 1.0, abs(sin(atan(v_obj.y, v_obj.x)*14.0 + length(v_obj.xy)*4.0)));
        vec3 alb = mix(mix(hb, vec3(0.95, 0.5, 0.2), 0.55), hs, veins*0.6);
        float back = pow(max(dot(-N, KEY), 0.0), 1.5) + 0.6*rim;
        col = shade(N, V, alb, 0.6, 0.0) + mix(alb, c1, 0.4)*back*1.6*(1.0 + 0.5*kick);
    } else if (m < 7.5) {                            // speckled egg shell
        float sp = smoothstep(0.80, 0.86, h13(floor(v_obj*32.0))) + 0.6*smoothstep(0.88, 0.92, h13(floor(v_obj*75.0)));
        vec3 base = fract(v_hue*4.0) < 0.5 ? vec3(0.92, 0.88, 0.74) : vec3(0.65, 0.88, 0.85);
        vec3 alb = mix(base, vec3(0.35, 0.22, 0.12), clamp(sp, 0.0, 1.0)*0.8);
        col = shade(N, V, alb, 0.4, 0.0) + c1*rim*0.5*pulse + vec3(1.0, 0.45, 0.05)*0.6*v_a;
    } else if (m < 8.5) {                            // molten lava (volcano streams, lava bombs, the glow in an egg's crack)
        float heat = 1.0 + 0.5*kick + 0.4*v_w + (kind == 5 ? 1.5*v_a : 0.0);
        col = lavaCol(v_obj, heat);
    } else if (m < 9.5) {                            // basalt: near-black, rough, with embers glinting
        float mot = n3(v_obj*9.0);
        vec3 alb = mix(vec3(0.05, 0.045, 0.045), vec3(0.16, 0.12, 0.10), mot);
        col = shade(N, V, alb, 0.85, 0.0) + vec3(1.0, 0.3, 0.03)*0.4*smoothstep(0.75, 0.95, n3(v_obj*20.0 + T*0.2))
            + glitter(v_obj, 60.0, 0.03, vec3(1.0, 0.45, 0.08))*0.6 + c1*rim*0.4;
    } else if (m < 10.5) {                           // amber: honey glowing from inside, tiny bubbles twinkling
        vec3 ac = vec3(1.0, 0.48, 0.04);
        float depth = pow(nv, 1.5);
        col = ac*(0.35 + 1.6*depth)*(1.2 + 0.8*kick + 0.6*v_w) + env(reflect(-V, N))*fresnel(vec3(0.05), nv)*1.2
            + glint(N, V, 240.0, v_hue, vec3(1.0, 0.85, 0.55))*1.1 + glitter(v_obj, 30.0, 0.06, vec3(1.0, 0.7, 0.25))*0.5;
    } else if (m < 11.5) {                           // opalised ammonite: shifting rainbow fire, dark sutures
        float ang = atan(v_obj.y, v_obj.x);
        vec3 iri = 0.5 + 0.5*cos(6.2831*(nv*1.8 + length(v_obj.xy)*1.2 + 0.2*sin(T*0.3) + vec3(0.0, 0.33, 0.67)));
        float sut = smoothstep(0.85, 1.0, abs(sin(ang*11.0 + length(v_obj.xy)*9.0)));
        vec3 alb = mix(iri, vec3(0.15, 0.10, 0.06), sut*0.7);
        col = shade(N, V, alb*0.7, 0.15, 0.55) + iri*(0.25 + 1.3*rim)*pulse + glint(N, V, 140.0, v_hue, mix(iri, vec3(1.0), 0.3))*0.9;
    } else if (m < 12.5) {                           // sandstone
        vec3 alb = mix(vec3(0.62, 0.52, 0.38), vec3(0.40, 0.30, 0.20), n3(v_obj*14.0));
        col = shade(N, V, alb, 0.85, 0.0) + c1*rim*0.3;
    } else if (m < 13.5) {                           // fern fronds: translucent green, glowing against the sun
        vec3 alb = mix(vec3(0.10, 0.48, 0.06), vec3(0.45, 0.70, 0.08), n3(v_obj*6.0));
        float back = pow(max(dot(-N, KEY), 0.0), 2.0);
        col = shade(N, V, alb, 0.5, 0.0) + mix(alb, vec3(0.9, 1.0, 0.3), 0.4)*back*1.4 + mix(alb, c0, 0.5)*rim*0.8*pulse;
    } else if (m < 14.5) {                           // bark: ringed and fibrous
        float ring = 0.75 + 0.25*sin(v_obj.y*70.0 + 3.0*n3(v_obj*8.0));
        col = shade(N, V, vec3(0.30, 0.19, 0.10)*ring, 0.8, 0.0) + c1*rim*0.3;
    } else if (m < 15.5) {                           // mouth
        col = shade(N, V, vec3(0.55, 0.05, 0.07), 0.25, 0.0) + vec3(0.4, 0.02, 0.02)*0.2;
    } else {                                         // claws, pupils, nostrils: dark gloss
        col = shade(N, V, vec3(0.03, 0.028, 0.025), 0.25, 0.0) + glint(N, V, 160.0, v_hue, vec3(1.0))*0.25;
    }
    float tcode = floor(v_t*0.5), tamt = v_t - tcode*2.0;
    if (tcode > 0.5) {                               // footprint quilt: each object washed in its quilt colour
        vec3 tc = tcode < 1.5 ? vec3(1.0, 0.62, 0.08) : tcode < 2.5 ? vec3(0.55, 0.22, 0.06) : tcode < 3.5 ? vec3(0.14, 0.58, 0.16) : vec3(1.0, 0.30, 0.03);
        float lum = dot(col, vec3(0.2627, 0.6780, 0.0593));
        tc = tc*tc;
        float gain = tcode < 1.5 ? 1.7 : tcode < 2.5 ? 0.6 : tcode < 3.5 ? 0.75 : 1.4;
        col = mix(col, (tc*(0.10 + 1.1*lum) + tc*rim*(1.4 + 1.5*v_w))*gain, min(1.0, 1.05*tamt));
    }
    float depth = -v_pos.z;
    col *= mix(1.0, 0.35, smoothstep(camD + 0.8, camD + 3.0, depth));
    frag = vec4(max(col, 0.0), 1.0);     // linear scene light; the post pass grades for SDR or HDR10
}";

    /// <summary>
    /// Builds a full-screen triangle from gl_VertexID alone, with no vertex attributes. Vertices 0,
    /// 1 and 2 land at (-1,-1), (3,-1) and (-1,3). The part of this oversized triangle inside clip
    /// space is exactly the viewport, so drawing three vertices covers every pixel once.
    /// </summary>
    public const string BgVS = @"#version 330 core
void main(){ vec2 p = vec2((gl_VertexID == 1) ? 3.0 : -1.0, (gl_VertexID == 2) ? 3.0 : -1.0); gl_Position = vec4(p, 0.0, 1.0); }";

    /// <summary>
    /// Paints the backdrop procedurally in layers whose order matters: sky gradient, sun, cloud
    /// bands and smoke plume come first. The far ridge then overwrites the colour outright, hiding
    /// whatever lies behind it, and the crater glow is added on top. The canopy overwrites again,
    /// and embers, meteor and vignette are added last. q is centred and divided by res.y, so the
    /// vertical span is about -0.5 to 0.5 at any aspect, and off moves the origin of gl_FragCoord.
    /// Embers light only cells whose hash reaches 1 - dens, about 5% at dens 0.05. The meteor
    /// repeats every 23 units of T, fading in over the first tenth and out over the last fifth.
    /// </summary>
    public const string BgFS = @"#version 330 core
#define PI 3.14159265
uniform vec2 res; uniform float T; uniform vec3 c0, c1, c2;
uniform vec2 off;
out vec4 frag;
float h21(vec2 p){ p = fract(p*vec2(123.34, 456.21)); p += dot(p, p + 45.32); return fract(p.x*p.y); }
float noise(vec2 p){ vec2 i = floor(p), f = fract(p); f = f*f*(3.0 - 2.0*f);
    return mix(mix(h21(i), h21(i + vec2(1, 0)), f.x), mix(h21(i + vec2(0, 1)), h21(i + vec2(1, 1)), f.x), f.y); }
float fbm(vec2 p){ float a = 0.5, s = 0.0; for (int i = 0; i < 5; i++){ s += a*noise(p); p = p*2.03 + 17.1; a *= 0.5; } return s; }
vec3 embers(vec2 q, float sc, float spd, float bright, float dens){
    vec2 g = (q + vec2(0.15*sin(T*0.1 + q.y*3.0), -T*spd))*sc; vec2 c = floor(g);
    float h = h21(c);
    if (h < 1.0 - dens) return vec3(0.0);
    vec2 j = vec2(h21(c + 4.1), h21(c + 7.7))*0.6 + 0.2;
    float r = length(fract(g) - j);
    float tw = 0.5 + 0.5*sin(T*(2.0 + 3.0*h) + h*90.0);
    return mix(vec3(1.0, 0.30, 0.03), vec3(1.0, 0.65, 0.15), h21(c + 2.2))*exp(-r*r*700.0)*bright*tw;
}
void main(){
    vec2 fc = gl_FragCoord.xy - off;
    vec2 q = (fc - 0.5*res)/res.y;
    float ar = res.x/res.y;
    // sky: warm horizon rising into teal-green dusk
    vec3 hz = mix(c1, vec3(1.0, 0.45, 0.12), 0.5);
    vec3 col = mix(hz*0.30, c2*1.6 + vec3(0.004, 0.018, 0.020), smoothstep(-0.25, 0.45, q.y));
    // a huge low sun with a soft halo
    vec2 sp = vec2(-0.28*ar, -0.10);
    float sd = length(q - sp);
    col += vec3(1.0, 0.55, 0.18)*0.45*exp(-sd*5.0) + vec3(1.0, 0.75, 0.35)*0.25*exp(-sd*16.0);
    col = mix(col, vec3(1.0, 0.72, 0.38)*5.0, smoothstep(0.085, 0.080, sd));
    // cloud bands lit from below by the sun
    float cl = fbm(vec2(q.x*2.2 + T*0.006, q.y*7.0));
    float band = smoothstep(0.55, 0.8, cl)*smoothstep(-0.12, 0.05, q.y)*smoothstep(0.45, 0.15, q.y);
    col = mix(col, mix(c2*2.0, hz*0.8, exp(-abs(q.x - sp.x)*1.5)), band*0.7);
    // far ridge with a volcano, its crater glowing and a plume of smoke
    float vx = 0.30*ar;
    float ridge = -0.17 + 0.07*fbm(vec2(q.x*2.5, 1.0));
    float cone = -0.05 - 0.9*abs(q.x - vx);
    float far = max(ridge, min(cone, -0.06 + 0.006*sin(q.x*80.0)));
    vec2 pq = q - vec2(vx + 0.05*(q.y + 0.06)*sin(T*0.05), -0.06);
    float plume = fbm(vec2(pq.x*6.0, pq.y*3.0 - T*0.05))*smoothstep(0.0, 0.05, pq.y)*exp(-abs(pq.x)*(10.0 - 14.0*pq.y))*smoothstep(0.55, 0.1, pq.y);
    col = mix(col, mix(c2*1.2, vec3(0.6, 0.22, 0.06)*0.5, exp(-pq.y*8.0)), clamp(plume*1.4, 0.0, 0.9));
    if (q.y < far) {
        col = mix(c2*1.1, hz*0.12, 0.4)*(0.7 + 0.3*fbm(q*9.0));
    }
    col += vec3(1.0, 0.40, 0.05)*1.6*exp(-length((q - vec2(vx, -0.062))*vec2(1.0, 2.5))*70.0);
    // near jungle canopy: a lumpy tree line
    float can = -0.30 + 0.05*fbm(vec2(q.x*7.0, 3.0)) + 0.025*abs(sin(q.x*22.0 + 1.7*fbm(vec2(q.x*3.0, 5.0))));
    if (q.y < can) col = c2*0.35 + vec3(0.0, 0.006, 0.002);
    // embers drifting up, far and near
    col += embers(q, 40.0, 0.020, 0.6, 0.05);
    col += embers(q + 3.1, 18.0, 0.040, 1.8, 0.035);
    // a meteor now and then, streaking slowly down the sky
    float cp = mod(T, 23.0)/23.0;
    vec2 ch = vec2(mix(1.0, -0.8, cp)*ar*0.5, 0.48 - 0.30*cp);
    vec2 dir = normalize(vec2(-1.0, -0.35));
    vec2 rel = q - ch;
    float along = dot(rel, dir), across = dot(rel, vec2(-dir.y, dir.x));
    float fade = smoothstep(0.0, 0.1, cp)*smoothstep(1.0, 0.8, cp);
    float tail = step(along, 0.0)*exp(along*7.0)*exp(-across*across*9000.0/(1.0 + along*along*60.0))*fade;
    col += vec3(1.0, 0.60, 0.25)*(1.2*tail + 4.0*exp(-dot(rel, rel)*8000.0)*fade);
    col *= 1.0 - 0.30*dot(q*0.8, q*0.8);
    frag = vec4(col, 1.0);
}";

    /// <summary>
    /// Samples hdr at mip levels 3 to 6 for bloom, so the texture needs a mip chain at least that
    /// deep. With sdr set, a 1.1 exposure feeds a rational filmic curve, and the result is clamped
    /// and gamma-encoded with 1/2.2. Otherwise 1.0 maps to 203 nits and is eased by nits/(1 +
    /// nits/(4*peak)); with peak 1000, 2000 nits becomes 1333, which is then clamped to 1000. A
    /// fixed matrix remaps the colour, saturation scales each channel's distance from BT.2020 luma,
    /// and the ST 2084 PQ curve encodes L = nits/10000.
    /// </summary>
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
