/*
 * Holds the GPU programs and the Win32 bindings for an OpenGL 3.3 renderer. The renderer draws
 * meshes, with each object's transform and parameters arriving as vertex attributes i0–i4, over an
 * animated backdrop into a texture, then grades that texture for SDR or HDR10. The object and
 * background shaders write linear light that can go well above 1. The post shader is the only
 * stage that compresses and encodes it, so its sdr, peak and sat uniforms decide the final look.
 * Win exposes the calls that tie GL to a window: a device context, a pixel format set before a
 * context is created, making that context current, and only then resolving newer entry points.
 */
using System;
using System.Runtime.InteropServices;

[assembly: System.Reflection.AssemblyTitle("HarvestGathering")]
[assembly: System.Reflection.AssemblyVersion("1.0.0.0")]

namespace HarvestSaver
{
    /// <summary>
    /// Every source declares GLSL 330 core, so the context must provide OpenGL 3.3. ObjFS and BgFS
    /// both read time T and palette colours c0, c1, c2, so the reflected env sky in ObjFS tracks
    /// the backdrop only when both programs receive the same values.
    /// </summary>
    internal static class Shaders
    {
        /// <summary>
        /// Attributes 0–3 carry the mesh: position, normal, a displacement direction in in_aux, and
        /// a material id. Attributes 4–8 carry per-object data: i0–i3 are the model matrix columns,
        /// i4.x a hue seed, i4.y a weight and i4.z an amount A. For kind 0, 3 and 4 the vertex
        /// moves along in_aux by A. Kind 0 also grows once A passes 1: at A = 1.5 the point scales
        /// by 1 + 0.5*0.8 = 1.4. norm scales the mesh before the model-view transform. v_obj keeps
        /// the undisplaced position so procedural patterns stay fixed to the surface.
        /// </summary>
        public const string ObjVS = @"#version 330 core
layout(location=0) in vec3 in_pos; layout(location=1) in vec3 in_nrm; layout(location=2) in vec3 in_aux; layout(location=3) in float in_mat;
layout(location=4) in vec4 i0; layout(location=5) in vec4 i1; layout(location=6) in vec4 i2; layout(location=7) in vec4 i3; layout(location=8) in vec4 i4;
uniform mat4 view, proj; uniform float norm; uniform int kind;
out vec3 v_nrm; out vec3 v_pos; out vec3 v_obj; out vec3 v_aux; flat out float v_mat; out float v_hue; out float v_w; out float v_a;
void main(){
    vec3 p = in_pos, n = in_nrm;
    float A = i4.z;
    if (kind == 0 || kind == 3 || kind == 4) {
        p += in_aux*A;
        if (kind == 0 && A > 1.0) p *= 1.0 + (A - 1.0)*0.8;
    }
    mat4 M = view*mat4(i0, i1, i2, i3);
    vec4 q = M*vec4(p*norm, 1.0);
    v_pos = q.xyz; v_nrm = mat3(M)*n; v_obj = in_pos; v_aux = in_aux; v_mat = in_mat; v_hue = i4.x; v_w = i4.y; v_a = A;
    gl_Position = proj*q;
}";

        /// <summary>
        /// Picks a surface by comparing the flat material id with half-integer thresholds, so an
        /// integer id falls into exactly one branch and anything above 39.5 takes the last case.
        /// shade sums three directional lights through GGX, Schlick Fresnel and a Smith-style G
        /// with k = max(rough², 0.002)/2. It then adds a Fresnel-weighted mirror lookup into env,
        /// scaled by (1 - rough)², plus a small ambient term. glint reaches 30 in red, far past SDR
        /// white, and sp + 0.25*tw*sp*4 equals sp*(1 + tw), so full twinkle doubles it. Back faces
        /// flip N. Fragments deeper than camD + 0.8 darken, down to 0.35 at camD + 3.0.
        /// </summary>
        public const string ObjFS = @"#version 330 core
#define PI 3.14159265
uniform float T, kick, camD;
uniform vec3 c0, c1, c2;
in vec3 v_nrm; in vec3 v_pos; in vec3 v_obj; in vec3 v_aux; flat in float v_mat; in float v_hue; in float v_w; in float v_a;
out vec4 frag;
const vec3 KEY = vec3(0.4472, 0.7454, 0.4969);
vec3 env(vec3 R){
    float y = R.y*0.5 + 0.5;
    vec3 e = mix(c2*0.10, c0*0.7, smoothstep(0.2, 1.0, y)) + c1*0.5*pow(max(R.z, 0.0), 3.0);
    e += vec3(10.0, 8.5, 6.5)*pow(max(dot(R, KEY), 0.0), 300.0);
    e += c1*3.0*smoothstep(0.985, 1.0, abs(sin(atan(R.y, R.x)*3.0 + T*0.5)))*smoothstep(0.0, 0.3, R.z);
    e += c0*3.0*pow(max(dot(R, normalize(vec3(-0.7, -0.2, 0.4))), 0.0), 100.0);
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
    col += light(N, V, KEY, vec3(1.5, 1.35, 1.15), alb, rough, metal);
    col += light(N, V, normalize(vec3(-0.6, 0.1, -0.75)), c0*1.8*(1.0 + 1.2*v_w), alb, rough, metal);
    col += light(N, V, normalize(vec3(-0.5, -0.6, 0.5)), c1*0.6, alb, rough, metal);
    vec3 F0 = mix(vec3(0.04), alb, metal);
    vec3 F = fresnel(F0, max(dot(N, V), 0.0));
    col += env(reflect(-V, N))*F*pow(1.0 - rough, 2.0);
    col += alb*(1.0 - metal)*mix(c2, c0, N.y*0.5 + 0.5)*0.14;
    return col;
}
float h13(vec3 p){ return fract(sin(dot(p, vec3(12.9898, 78.233, 37.719)))*43758.5453); }
// a glint that twinkles over the surface and reaches the HDR peak
vec3 glint(vec3 N, vec3 V, float pw, float salt){
    vec3 R = reflect(-V, N);
    float sp = pow(max(dot(R, KEY), 0.0), pw);
    float tw = pow(0.5 + 0.5*sin(T*5.0 + dot(N, vec3(40.0, 23.0, 31.0)) + salt*50.0), 12.0);
    return vec3(30.0, 22.0, 14.0)*(sp + 0.25*tw*sp*4.0);
}
void main(){
    vec3 N = normalize(v_nrm); if (!gl_FrontFacing) N = -N;
    vec3 V = normalize(-v_pos);
    float m = v_mat, nv = max(dot(N, V), 0.0);
    float pulse = 1.0 + 1.2*kick + 0.8*v_w;
    float rim = pow(1.0 - nv, 2.5);
    float g = clamp(v_a, 0.0, 1.2);
    vec3 col;
    if (m < 0.5) {                                   // turkey: bronze plumage with a green-copper iridescent sheen
        col = shade(N, V, vec3(0.17, 0.075, 0.025), 0.30, 0.25);
        col += mix(vec3(0.15, 0.55, 0.30), vec3(0.9, 0.45, 0.10), nv)*rim*0.7*pulse;
    } else if (m < 3.5) {                            // tail feathers: orange, gold, chestnut
        vec3 alb = m < 1.5 ? vec3(0.85, 0.24, 0.02) : m < 2.5 ? vec3(0.95, 0.60, 0.07) : vec3(0.45, 0.12, 0.03);
        col = shade(N, V, alb, 0.42, 0.0) + alb*rim*0.6*pulse + alb*1.6*g;
    } else if (m < 4.5) {                            // cream feather tips flare when the fan opens
        col = shade(N, V, vec3(0.92, 0.85, 0.70), 0.5, 0.0) + vec3(5.0, 3.6, 2.0)*g*(0.6 + 0.4*sin(T*9.0 + v_obj.x*20.0));
    } else if (m < 5.5) {                            // beak and legs
        col = shade(N, V, vec3(1.0, 0.50, 0.04), 0.3, 0.0);
    } else if (m < 6.5) {                            // snood and wattle, flushing red on a gobble
        col = shade(N, V, vec3(0.72, 0.02, 0.03), 0.25, 0.0) + vec3(3.0, 0.15, 0.15)*g*0.8 + vec3(1.0, 0.05, 0.05)*rim*0.3;
    } else if (m < 7.5) {
        col = shade(N, V, vec3(0.90, 0.90, 0.88), 0.12, 0.0);
    } else if (m < 8.5) {                            // pupils with a catchlight
        col = shade(N, V, vec3(0.01), 0.05, 0.0);
    } else if (m < 9.5) {                            // pie crust
        col = shade(N, V, vec3(0.78, 0.46, 0.15), 0.6, 0.0) + vec3(1.0, 0.5, 0.15)*rim*0.15*pulse;
    } else if (m < 10.5) {                           // pumpkin custard, warm and satiny
        col = shade(N, V, vec3(0.62, 0.21, 0.02), 0.30, 0.0) + vec3(1.0, 0.35, 0.05)*(0.10 + 0.25*rim)*pulse;
    } else if (m < 11.5) {                           // whipped cream
        col = shade(N, V, vec3(0.95, 0.93, 0.88), 0.5, 0.0) + vec3(1.0, 0.9, 0.8)*rim*0.15;
    } else if (m < 12.5) {                           // glossy cranberries glowing from inside
        col = shade(N, V, vec3(0.42, 0.0, 0.03), 0.08, 0.0) + vec3(1.6, 0.02, 0.08)*pow(1.0 - nv, 1.5)*0.55*pulse;
        col += glint(N, V, 120.0, v_hue)*0.6*(0.6 + 0.8*v_w);
    } else if (m < 13.5) {
        col = shade(N, V, vec3(0.06, 0.22, 0.04), 0.45, 0.0);
    } else if (m < 15.5) {                           // skin, two tones, same soft warm light on both
        vec3 alb = m < 14.5 ? vec3(0.90, 0.66, 0.52) : vec3(0.55, 0.33, 0.20);
        col = shade(N, V, alb, 0.55, 0.0) + alb*vec3(1.0, 0.6, 0.45)*rim*0.35;
    } else if (m < 16.5) {                           // russet wool
        col = shade(N, V, vec3(0.30, 0.12, 0.05), 0.75, 0.0) + vec3(0.6, 0.3, 0.15)*rim*0.25;
    } else if (m < 17.5) {                           // linen collar and cuffs
        col = shade(N, V, vec3(0.92, 0.91, 0.87), 0.6, 0.0);
    } else if (m < 18.5) {                           // black felt
        col = shade(N, V, vec3(0.03, 0.025, 0.025), 0.55, 0.0) + vec3(0.4, 0.3, 0.25)*rim*0.25;
    } else if (m < 20.5) {                           // deerskin, soft sheen
        vec3 alb = m < 19.5 ? vec3(0.62, 0.43, 0.27) : vec3(0.48, 0.31, 0.18);
        col = shade(N, V, alb, 0.75, 0.0) + alb*rim*0.45;
    } else if (m < 22.5) {                           // wampum beads: quahog purple and whelk white
        vec3 alb = m < 21.5 ? vec3(0.30, 0.08, 0.36) : vec3(0.92, 0.90, 0.86);
        col = shade(N, V, alb, 0.15, 0.0) + glint(N, V, 200.0, v_hue)*0.3;
    } else if (m < 23.5) {                           // woven wampum band: purple and white blocks
        float a = atan(v_obj.z, v_obj.x);
        float k = step(0.5, fract(a*3.8197 + step(0.0, v_obj.y - 0.0)*0.0));
        col = shade(N, V, mix(vec3(0.30, 0.08, 0.36), vec3(0.92, 0.90, 0.86), k), 0.25, 0.0);
    } else if (m < 24.5) {                           // dark hair with a sheen
        col = shade(N, V, vec3(0.03, 0.02, 0.015), 0.32, 0.0);
    } else if (m < 25.5) {                           // flint corn: jewel-toned kernels with glints
        float a = atan(v_obj.x, v_obj.z);
        vec2 cell = vec2(floor(a*14.0/(2.0*PI)), floor(v_obj.y*14.0));
        float h = h13(vec3(cell, v_hue*13.0));
        vec3 alb = h < 0.30 ? vec3(0.95, 0.60, 0.08) : h < 0.50 ? vec3(0.55, 0.05, 0.05) : h < 0.65 ? vec3(0.22, 0.10, 0.45)
                 : h < 0.82 ? vec3(0.95, 0.38, 0.05) : vec3(0.95, 0.85, 0.60);
        col = shade(N, V, alb, 0.15, 0.0) + alb*rim*0.4*pulse + glint(N, V, 160.0, h)*0.4;
    } else if (m < 26.5) {                           // papery husks, backlit
        col = shade(N, V, vec3(0.75, 0.66, 0.42), 0.6, 0.0) + c1*0.25*(0.3 + rim);
    } else if (m < 27.5) {                           // autumn leaf: gold centre to scarlet tips, glowing like it's backlit
        float r = length(v_obj.xy - vec2(0.0, -0.05));
        vec3 alb = mix(vec3(0.95, 0.62, 0.04), vec3(0.80, 0.07, 0.02), clamp(smoothstep(0.15, 0.9, r) + (v_hue - 0.5)*0.6, 0.0, 1.0));
        col = shade(N, V, alb, 0.5, 0.0) + alb*(0.6 + 2.4*v_w)*(0.6 + 0.4*kick);
    } else if (m < 28.5) {
        col = shade(N, V, vec3(0.95, 0.45, 0.45), 0.6, 0.0);
    } else if (m < 29.5) {
        col = vec3(0.06, 0.01, 0.01);
    } else if (m < 30.5) {
        col = shade(N, V, vec3(0.30, 0.18, 0.08), 0.5, 0.0);
    } else if (m < 31.5) {                           // turkey feather in the headband
        col = shade(N, V, vec3(0.38, 0.20, 0.09), 0.5, 0.0) + vec3(0.6, 0.3, 0.1)*rim*0.4;
    } else if (m < 32.5) {                           // polished brass hat buckle, glinting to the peak
        col = shade(N, V, vec3(1.0, 0.76, 0.32), 0.14, 1.0) + glint(N, V, 90.0, v_hue)*0.8*(0.6 + 0.8*v_w);
    } else if (m < 33.5) {                           // pumpkin: deep orange, lighter on the lobes, warm glow
        col = shade(N, V, vec3(0.78, 0.19, 0.008), 0.36, 0.0) + vec3(1.0, 0.25, 0.02)*(0.06 + 0.40*rim)*pulse;
    } else if (m < 34.5) {                           // stems
        col = shade(N, V, vec3(0.30, 0.26, 0.11), 0.7, 0.0);
    } else if (m < 35.5) {                           // woven wicker horn
        float w = 0.5 + 0.5*sin(v_obj.x*42.0 + 3.0*sin(atan(v_obj.y, v_obj.z)*6.0));
        col = shade(N, V, mix(vec3(0.32, 0.20, 0.08), vec3(0.70, 0.48, 0.22), w), 0.6, 0.0) + c1*rim*0.25;
    } else if (m < 36.5) {                           // grapes with a bloom and a glint
        col = shade(N, V, vec3(0.20, 0.04, 0.28), 0.12, 0.0) + vec3(0.5, 0.2, 0.8)*rim*0.35 + glint(N, V, 150.0, v_hue)*0.4;
    } else if (m < 37.5) {                           // red apple
        col = shade(N, V, vec3(0.62, 0.03, 0.03), 0.18, 0.0) + vec3(1.0, 0.2, 0.05)*rim*0.3 + glint(N, V, 120.0, v_hue)*0.4;
    } else if (m < 38.5) {                           // glossy acorn nut
        col = shade(N, V, vec3(0.45, 0.21, 0.06), 0.2, 0.0) + vec3(0.9, 0.5, 0.15)*rim*0.3 + glint(N, V, 140.0, v_hue)*0.3;
    } else if (m < 39.5) {                           // scaly acorn cap
        float sc = 0.5 + 0.5*sin(atan(v_obj.y, v_obj.x)*18.0)*sin(v_obj.z*60.0);
        col = shade(N, V, mix(vec3(0.22, 0.15, 0.07), vec3(0.42, 0.31, 0.16), sc), 0.75, 0.0);
    } else {                                         // yellow gourd
        col = shade(N, V, vec3(0.95, 0.70, 0.08), 0.3, 0.0) + vec3(1.0, 0.7, 0.1)*rim*0.3;
    }
    float depth = -v_pos.z;
    col *= mix(1.0, 0.35, smoothstep(camD + 0.8, camD + 3.0, depth));
    frag = vec4(max(col, 0.0), 1.0);     // linear scene light; the post pass grades for SDR or HDR10
}";

        /// <summary>
        /// Draws one triangle with no vertex buffer. gl_VertexID 0, 1 and 2 give (-1,-1), (3,-1)
        /// and (-1,3), which covers the whole clip square, so a three-vertex draw fills the
        /// viewport and clipping discards the excess.
        /// </summary>
        public const string BgVS = @"#version 330 core
void main(){ vec2 p = vec2((gl_VertexID == 1) ? 3.0 : -1.0, (gl_VertexID == 2) ? 3.0 : -1.0); gl_Position = vec4(p, 0.0, 1.0); }";

        /// <summary>
        /// Works in q: pixel coordinates, shifted by off, centred and divided by height, so q.y
        /// spans -0.5 to 0.5 when res is the viewport size and aspect is kept. A two-stage fbm,
        /// five octaves each with the second warped by the first, makes the drifting haze. Three
        /// leaf layers grid q at scales 3, 5.2 and 7.4. A cell holds a leaf when its hash exceeds
        /// 0.55, with size 0.18–0.36 and jitter scaled by 0.9 - 2*size. leafR gives the outline in
        /// polar form, and layer 0 blurs most (0.17 against 0.05). Embers appear where the hash
        /// exceeds 0.985 on a 40-per-unit grid.
        /// </summary>
        public const string BgFS = @"#version 330 core
uniform vec2 res; uniform float T; uniform vec3 c0, c1, c2;
uniform vec2 off;
out vec4 frag;
float h21(vec2 p){ p = fract(p*vec2(123.34, 456.21)); p += dot(p, p + 45.32); return fract(p.x*p.y); }
float noise(vec2 p){ vec2 i = floor(p), f = fract(p); f = f*f*(3.0 - 2.0*f);
    return mix(mix(h21(i), h21(i + vec2(1, 0)), f.x), mix(h21(i + vec2(0, 1)), h21(i + vec2(1, 1)), f.x), f.y); }
float fbm(vec2 p){ float a = 0.5, s = 0.0; for (int i = 0; i < 5; i++){ s += a*noise(p); p = p*2.03 + 17.1; a *= 0.5; } return s; }
float leafR(float a){
    float r = 0.30;                 // GLSL leaves pow undefined for a negative base, hence abs
    r += 1.0*exp(-pow(abs(a - 1.5708)/0.3, 2.0)) + 0.86*exp(-pow(abs(a - 0.62)/0.3, 2.0)) + 0.86*exp(-pow(abs(a - 2.52)/0.3, 2.0));
    r += 0.55*exp(-pow(abs(a + 0.35)/0.25, 2.0)) + 0.55*exp(-pow(abs(a - 3.49)/0.25, 2.0)) + 0.55*exp(-pow(abs(a + 2.79)/0.25, 2.0));
    return r*0.42;
}
void main(){
    vec2 fc = gl_FragCoord.xy - off;
    vec2 q = (fc - 0.5*res)/res.y;
    vec3 col = mix(c2*0.08, c0*0.07, smoothstep(-0.9, 1.0, q.y));
    float f1 = fbm(q*1.6 + vec2(T*0.03, -T*0.02));
    float f2 = fbm(q*2.9 - vec2(T*0.04, T*0.015) + f1);
    col += c0*0.12*f2*f2 + c1*0.05*pow(f1, 3.0);
    col += c1*0.10*exp(-4.0*length(q - vec2(0.0, -0.9)));            // a low harvest-fire glow
    for (int L = 0; L < 3; L++) {
        float fl = float(L);
        float sc = 3.0 + 2.2*fl;
        vec2 uv = q*sc + vec2(fl*3.7 + 0.35*sin(T*0.5 + q.y*3.0 + fl), T*(0.12 + 0.07*fl));
        vec2 cell = floor(uv), f = fract(uv) - 0.5;
        float r = h21(cell + fl*17.0);
        if (r > 0.55) {
            float sz = 0.18 + 0.18*h21(cell + 3.1);
            vec2 jit = (vec2(h21(cell + 5.3), h21(cell + 8.9)) - 0.5)*(0.9 - 2.0*sz);
            vec2 hp = (f - jit)/sz;
            float ro = r*12.0 + T*(0.4 + r);
            hp = mat2(cos(ro), sin(ro), -sin(ro), cos(ro))*hp;
            float d = length(hp) - leafR(atan(hp.y, hp.x));
            float blur = 0.05 + 0.12*(2.0 - fl)/2.0;
            float a = smoothstep(blur, -blur, d);
            vec3 lc = mix(mix(vec3(1.0, 0.55, 0.06), vec3(0.85, 0.12, 0.03), h21(cell + 11.0)), c0, 0.3);
            col += lc*a*(0.05 + 0.04*fl);
        }
    }
    // embers drifting up
    vec2 eu = vec2(q.x*40.0, q.y*40.0 - T*3.0);
    vec2 ec = floor(eu), ef = fract(eu) - 0.5;
    float eh = h21(ec);
    if (eh > 0.985) {
        float tw = 0.5 + 0.5*sin(T*6.0 + eh*60.0);
        col += vec3(1.0, 0.45, 0.1)*smoothstep(0.25, 0.0, length(ef))*tw*1.2;
    }
    col *= 1.0 - 0.5*dot(q*0.8, q*0.8);
    frag = vec4(col, 1.0);
}";

        /// <summary>
        /// Reads hdr at level 0 and adds bloom from levels 3, 4.5 and 6, weighted 0.25, 0.35 and
        /// 0.40, so the texture needs a mip chain. Each blur is a 3×3 tent whose weights, 0.25 +
        /// 4×0.125 + 4×0.0625, sum to 1. With sdr = 1, a value of 1.0 becomes 1.1, then 0.823 after
        /// the rational curve, then about 0.915 after gamma 1/2.2. Otherwise 1.0 maps to 203 nits,
        /// is softly compressed toward 4×peak, moved to BT.2020 primaries, resaturated by sat,
        /// clipped at peak and PQ-encoded. At peak 1000, a value of 30 goes 6090 → 2414 → 1000
        /// nits.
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

    /// <summary>
    /// Declares user32, gdi32 and opengl32 entry points for binding a GL context to a window. Under
    /// the Win32 API the order is GetDC, ChoosePixelFormat, SetPixelFormat, wglCreateContext, then
    /// wglMakeCurrent. Teardown goes through wglDeleteContext and ReleaseDC.
    /// </summary>
    internal static class Win
    {
        /// <summary>
        /// The returned device context stays valid until ReleaseDC is called with the same window
        /// handle.
        /// </summary>
        [DllImport("user32.dll")] public static extern IntPtr GetDC(IntPtr h);
        [DllImport("user32.dll")] public static extern int ReleaseDC(IntPtr h, IntPtr dc);
        /// <summary>
        /// Client coordinates start at 0, so R and B of the result are the drawable width and
        /// height.
        /// </summary>
        [DllImport("user32.dll")] public static extern bool GetClientRect(IntPtr h, out RECT r);
        /// <summary>
        /// Reports whether the handle still names an existing window.
        /// </summary>
        [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr h);
        /// <summary>
        /// Used with the style calls below, this embeds a window inside another: WS_CHILD is set in
        /// the GWL_STYLE value read by GetWindowLong and written back with SetWindowLong.
        /// </summary>
        [DllImport("user32.dll")] public static extern IntPtr SetParent(IntPtr child, IntPtr parent);
        [DllImport("user32.dll")] public static extern int SetWindowLong(IntPtr h, int idx, int v);
        [DllImport("user32.dll")] public static extern int GetWindowLong(IntPtr h, int idx);
        /// <summary>
        /// Without DPI awareness, Windows scales the window bitmap and GetClientRect reports
        /// logical rather than physical pixels. SetProcessDPIAware is the older call;
        /// SetProcessDpiAwarenessContext takes a context pseudo-handle and does not exist on older
        /// Windows.
        /// </summary>
        [DllImport("user32.dll")] public static extern bool SetProcessDPIAware();
        [DllImport("user32.dll")] public static extern bool SetProcessDpiAwarenessContext(IntPtr v);
        /// <summary>
        /// Returns the index of the closest format the device supports, which may not match every
        /// field asked for, or 0 on failure.
        /// </summary>
        [DllImport("gdi32.dll")] public static extern int ChoosePixelFormat(IntPtr dc, ref PFD p);
        /// <summary>
        /// A window's pixel format can be set only once, and it must be set before
        /// wglCreateContext.
        /// </summary>
        [DllImport("gdi32.dll")] public static extern bool SetPixelFormat(IntPtr dc, int f, ref PFD p);
        /// <summary>
        /// With PFD_DOUBLEBUFFER, presents the back buffer once a frame is finished.
        /// </summary>
        [DllImport("gdi32.dll")] public static extern bool SwapBuffers(IntPtr dc);
        /// <summary>
        /// The new context takes the pixel format already set on the DC.
        /// </summary>
        [DllImport("opengl32.dll")] public static extern IntPtr wglCreateContext(IntPtr dc);
        /// <summary>
        /// GL calls act on the context current on the calling thread; a null context unbinds it.
        /// </summary>
        [DllImport("opengl32.dll")] public static extern bool wglMakeCurrent(IntPtr dc, IntPtr rc);
        /// <summary>
        /// Make the context not current before deleting it.
        /// </summary>
        [DllImport("opengl32.dll")] public static extern bool wglDeleteContext(IntPtr rc);
        /// <summary>
        /// Entry points past OpenGL 1.1 are only reachable through this, once a context is current.
        /// </summary>
        [DllImport("opengl32.dll")] public static extern IntPtr wglGetProcAddress(string name);
        /// <summary>
        /// GWL_STYLE is the index of the window style in GetWindowLong and SetWindowLong; WS_CHILD
        /// is the style bit for a child window.
        /// </summary>
        public const int GWL_STYLE = -16, WS_CHILD = 0x40000000;
        /// <summary>
        /// ORed together into dwFlags, these make 0x25, which requests a double-buffered surface
        /// that draws to a window and supports OpenGL.
        /// </summary>
        public const uint PFD_DOUBLEBUFFER = 1, PFD_DRAW_TO_WINDOW = 4, PFD_SUPPORT_OPENGL = 0x20;
        /// <summary>
        /// Mirrors the PIXELFORMATDESCRIPTOR field order. It is 2 + 2 + 4 + 20 bytes + 3×4 = 40
        /// bytes, and nSize must hold that size. iPixelType 0 requests RGBA.
        /// </summary>
        public struct PFD { public ushort nSize, nVersion; public uint dwFlags; public byte iPixelType, cColorBits, cRedBits, cRedShift, cGreenBits, cGreenShift, cBlueBits, cBlueShift, cAlphaBits, cAlphaShift, cAccumBits, cAccumRedBits, cAccumGreenBits, cAccumBlueBits, cAccumAlphaBits, cDepthBits, cStencilBits, cAuxBuffers, iLayerType, bReserved; public uint dwLayerMask, dwVisibleMask, dwDamageMask; }
        /// <summary>
        /// Field order must match the Win32 RECT: left, top, right, bottom.
        /// </summary>
        public struct RECT { public int L, T, R, B; }
    }
}
