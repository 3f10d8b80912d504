/*
 * Computes, for any moment in time, a pose (position, rotation, scale, glow, calm, tint and an
 * extra value A) for every item of a looping three-scene animation, plus a matching nine-value
 * colour set. Evaluate is the entry point: Timeline splits time into a scene id, a local clock and
 * a blend weight. The current scene writes into array a. During the last TRANS seconds the next
 * scene also writes into b, and each item is interpolated back into a with its own staggered
 * weight. Finish then layers per-item spin and sway onto a. The arrays a, b and Kind are shared
 * buffers that Ensure grows together and never shrinks, and Evaluate hands out a itself, so the
 * next call overwrites what the caller holds.
 */
using System;
using System.Collections.Generic;

namespace MardiGrasSaver {
    // Three scenes cycle: drifting lanes that tile past the frame, a toss
    // where items fly out from the frame edges around a central piece, and a
    // quilt that swoops into a ring and a fleur-de-lis. Every item pulses
    // with the beat, and neighbouring scenes cross-fade.
    class Choreo {
        /// <summary>
        /// Number of item kinds; KSIZE and KWEIGHT hold one entry per kind, and Kind values index
        /// them.
        /// </summary>
        public const int KINDS = 10;
        /// <summary>
        /// Relative size per kind, read only through KindSize.
        /// </summary>
        static readonly float[] KSIZE = { .95f, .85f, .7f, .85f, .95f, .75f, .6f, .85f, .7f, .75f };
        /// <summary>
        /// Selection odds per kind for PickKind. They sum to exactly 1.0
        /// (.12+.13+.08+.1+.09+.11+.12+.09+.08+.08), so the cumulative scan covers [0,1), and its
        /// final return only catches rounding.
        /// </summary>
        static readonly float[] KWEIGHT = { .12f, .13f, .08f, .1f, .09f, .11f, .12f, .09f, .08f, .08f };
        public float Aspect;
        /// <summary>
        /// Larger values widen item spacing in every scene and divide item scale, so raising it
        /// gives fewer, smaller items.
        /// </summary>
        readonly float dens;      // global density multiplier (settings)
        readonly float sceneLen;
        public const float CAM_D = 3;
        /// <summary>
        /// a holds the current scene and, after Evaluate, the final output; b holds the incoming
        /// scene during a transition. Both always have Kind's length because only Ensure resizes
        /// them.
        /// </summary>
        Pose[] a = new Pose[0], b = new Pose[0];
        /// <summary>
        /// Per-item kind chosen from Hash(i, 1), so an item keeps its kind across scenes and
        /// frames.
        /// </summary>
        public int[] Kind = new int[0];
        /// <summary>
        /// Seconds of cross-fade at the end of each scene.
        /// </summary>
        const float TRANS = 4.5f;

        public Choreo(float aspect, Settings st) { Aspect = aspect; dens = st.DensityScale; sceneLen = st.SceneSeconds; BuildCurves(); }
        /// <summary>
        /// Deterministic value in [0,1) taken as the fractional part of a scaled sine. The same (i,
        /// salt) always gives the same result, which keeps per-item traits steady between frames,
        /// and each salt gives a separate stream for the same item.
        /// </summary>
        static float Hash(int i, int salt) { double x = Math.Sin(i * 12.9898 + salt * 78.233) * 43758.5453; return (float)(x - Math.Floor(x)); }
        /// <summary>
        /// Clamped smoothstep: 0 at or below 0, 1 at or above 1, 0.5 at 0.5, with zero slope at
        /// both ends.
        /// </summary>
        static float Smooth(float x) { x = Math.Max(0, Math.Min(1, x)); return x * x * (3 - 2 * x); }
        static float Sin(double x) { return (float)Math.Sin(x); }
        static float Cos(double x) { return (float)Math.Cos(x); }
        /// <summary>
        /// Remainder that is never negative, unlike C# %, e.g. Mod(-0.5, 1.2) = -0.5 + 1.2 = 0.7.
        /// </summary>
        static float Mod(float x, float m) { float r = x % m; return r < 0 ? r + m : r; }

        // ---- the beat: a sharp strike with a quick decay, four hits a bar ----
        public const float BAR = 1.2f;
        /// <summary>
        /// Zero before the hit, a smoothstep rise over .04 s, then exponential decay with a .2 s
        /// time constant; at x = .04 it is already e^-0.2 ≈ .82.
        /// </summary>
        static float Env(float x) { return x < 0 ? 0 : Smooth(x / .04f) * (float)Math.Exp(-x / .2f); }
        public static float Beat(float t) {
            float p = Mod(t, BAR);
            // Hits at .3 s spacing with weights 1, .45, .85 and .5; overlapping tails add, so the
            // sum can exceed 1. Because p wraps every BAR, the tail of the .9 hit is cut at the
            // bar start.
            return Env(p) + .45f * Env(p - .3f) + .85f * Env(p - .6f) + .5f * Env(p - .9f);
        }

        // ---- timeline: sceneLen of show, no end card ----
        static int PickKind(float h) { float cumulative = 0; for (int k = 0; k < KINDS; k++) { cumulative += KWEIGHT[k]; if (h < cumulative) return k; } return KINDS - 1; }
        // kinds whose interest is on their fixed front: they face the camera
        static bool Facing(int k) { return k == 4; }
        // flat-faced or rod shapes that want to face the camera mostly
        static bool FrontOn(int k) { return k == 0 || k == 1 || k == 5 || k == 6 || k == 7 || k == 9; }
        /// <summary>
        /// Grows a, b and Kind together to at least n. It at least doubles, so 100 entries asked
        /// for 120 become 200. Array.Resize keeps existing entries, so only new slots get hashed
        /// kinds.
        /// </summary>
        void Ensure(int n) {
            if (a.Length >= n) return;
            int nn = Math.Max(n, a.Length * 2);
            Array.Resize(ref a, nn); Array.Resize(ref b, nn);
            int old = Kind.Length; Array.Resize(ref Kind, nn);
            for (int i = old; i < nn; i++) Kind[i] = PickKind(Hash(i, 1));
            // SceneToss uses index 0 as its central piece, and Finish treats kind 0 as
            // front-facing.
            Kind[0] = 0; // the central piece
        }

        /// <summary>
        /// Example with sceneLen 30: t = 88 gives cycles 2.93, scene 2 and local 28. The fade
        /// starts at 25.5, so blend = Smooth(2.5 / 4.5) ≈ .58. Blend reaches 1 only as local
        /// reaches sceneLen, so the hand-over lands exactly on the next scene's pose when it takes
        /// over at blend 0.
        /// </summary>
        public void Timeline(double t, out int scene, out float local, out float blend) {
            double cycles = t / sceneLen;
            scene = (int)Math.Floor(cycles) % 3;
            local = (float)(t - Math.Floor(cycles) * sceneLen);
            blend = local > sceneLen - TRANS ? Smooth((local - (sceneLen - TRANS)) / TRANS) : 0;
        }

        // Three-stop color arc, one stop per scene, blended across each
        // transition. Returns nine values.
        public float[] Palette(double t) {
            int scene; float local, blend;
            Timeline(t, out scene, out local, out blend);
            float[][] S = {
                new float[] { .55f, .1f, 1.0f, 1.0f, .75f, .2f, .020f, .006f, .040f }, // violet/gold
                new float[] { .1f, .85f, .3f, .75f, .2f, 1.0f, .006f, .022f, .020f }, // jade/rose
                new float[] { 1.0f, .75f, .2f, .15f, .85f, .35f, .022f, .010f, .030f }, // gold/gold
            };
            // The next stop wraps from scene 2 back to 0; at blend 0 the output equals the current
            // row. A new array is returned on every call.
            float[] pa = S[scene], pb = S[(scene + 1) % 3], o = new float[9];
            for (int j = 0; j < 9; j++) o[j] = pa[j] + (pb[j] - pa[j]) * blend;
            return o;
        }

        // ---- shapes of the ring scene ----
        static void BuildCurves() {
            // fleurShape is static, so the outline is built once and then shared by every
            // instance.
            if (fleurShape != null) return;
            // closed fleur-de-lis outline (right half) + mirrored left half
            float[] up = { 0, 1.0f, .12f, .7f, .16f, .4f, .10f, .12f, .25f, .3f, .45f, .55f,
                .65f, .62f, .8f, .45f, .72f, .25f, .56f, .30f, .46f, .10f, .40f, 0,
                .40f, -.12f, .30f, -.25f, .42f, -.45f, .25f, -.48f, .10f, -.30f, .06f, -.55f, 0, -.85f };
            // up holds 19 x,y pairs of the right half, running from (0, 1) on the axis down to (0,
            // -.85).
            var pts = new List<float>(); pts.AddRange(up);
            // Starting at index 17 skips the end point on the axis, and stopping at 1 skips the
            // top point, so the mirrored points (x negated) climb the left side without
            // duplicating either axis point: 19 + 17 = 36 points.
            for (int k = up.Length / 2 - 2; k >= 1; k--) { pts.Add(-up[2 * k]); pts.Add(up[2 * k + 1]); }
            fleurShape = new Curve(pts.ToArray(), .95f, 0);
        }
        static Curve fleurShape;
        // mask shape over the quilt grid: 0 outside or in the eye holes, 1 fill, 2 rim
        static int MaskCell(V3 g) {
            // The mask is mirror-symmetric because only |x| is used.
            float ax = Math.Abs(g.X), y = g.Y;
            // Two elliptical holes centred at (±.5, .1) with radii .3 by .22; the cell (.5, .1)
            // lands at their centre and returns 0.
            if (((ax - .5f) / .3f) * ((ax - .5f) / .3f) + ((y - .1f) / .22f) * ((y - .1f) / .22f) < 1) return 0; // mask hole
            // The top edge sits at .5 out to |x| = .8, then rises to .85 at |x| = 1.4.
            float top = .5f + .35f * (float)Math.Pow(Math.Max(0, (ax - .8f) / .6f), 1.5f);
            // The bottom edge curves from -.55 up to -.3 at |x| = 1.4, lifted by .18 in a narrow
            // centre notch where |x| < .16.
            float bot = -.55f + .25f * (ax / 1.4f) * (ax / 1.4f) + (ax < .16f ? .18f : 0);
            if (ax < 1.4f && y > bot && y < top)
                return (y > top - .16f || y < bot + .16f || ax > 1.24f) ? 2 : 1; // rim : fill
            return 0;
        }

        // ---- free-fall lanes ----
        const float CYC = 19f;
        /// <summary>
        /// Seconds of each tossed item's flight before it relaunches.
        /// </summary>
        const float TOSS = 5.2f;
        int SceneLanes(bool toB, float t) {
            float av = Aspect;
            // lx spaces the lanes; ly spaces items along a lane.
            float lx = .26f * dens, ly = .33f * dens;
            // With dens 1: 2.3 / .26 = 8.85, so 9 + 1 = 10 lanes from height -1.15 upward.
            int rows = (int)Math.Ceiling(2.3f / lx) + 1; // tile past the frame edges
            // With aspect 1.778, plen = 4.456 and per = ceil(13.5) = 14, so 140 items.
            float plen = 2 * av + .9f; int per = (int)Math.Ceiling(plen / ly);
            int n = rows * per; Ensure(n);
            var arr = toB ? b : a;
            // a drifting listening point: the beat reaches each item by its distance from it
            V3 cam = new V3(.65f * av * Sin(.08 * t + 1), .45f * Sin(.11 * t), 0);
            // Time warp with a 16 s period (2π / W). S advances at 1 + .7(1 - cos Wt), between 1
            // and 2.4 times real time. P runs 0 to 1 on the same cycle and peaks when lanes move
            // fastest; it pushes items forward in z and adds glow.
            float W = (float)(Math.PI / 8.0);
            float S = t + .7f * (t - Sin((double)W * t) / W), P = .5f - .5f * Cos((double)W * t);
            for (int r = 0; r < rows; r++) {
                float X = -1.15f + r * lx;
                // Neighbouring lanes drift in opposite directions.
                float s = (r % 2 == 0) ? 1 : -1;
                // Lane speed is .09 to .13. Item spacing sp = plen / per spreads the items evenly,
                // so the wrap below leaves no gap.
                float spd = (.09f + .04f * Hash(r, 3)) * s, sp = plen / per;
                float bw = .12f * Sin(r * 2.1) - .04f;
                for (int k = 0; k < per; k++) {
                    int i = r * per + k; int ki = Kind[i];
                    // Mod wraps each item into [-plen/2, plen/2), so it re-enters at the far edge.
                    // Hash(r, 5) staggers the lanes against each other.
                    float y = Mod(k * sp + S * spd + Hash(r, 5) * plen, plen) - plen / 2;
                    float ph = y * 1.7f + r * 1.3f + t * .1f;
                    float x = X + .06f * Sin(ph) + .02f * Sin(y * 3.7 - r);
                    float z = .1f * Cos(ph);
                    // The lane coordinate becomes the horizontal axis, so lanes run left to right
                    // and X sets their height.
                    V3 P0 = new V3(y, x + .015f * Sin(t * 1.1 + i * .9), bw);
                    // The beat arrives .5 s later per unit of distance from the drifting point.
                    float nr = Beat(t - (P0 - cam).Len * .5f);
                    float kks = Beat(t + .07f * (i % 3)); // a vertical step lands with it
                    P0 += new V3(.012f * Sin(t * 5.236 + i), .035f * kks,
                                 .06f * nr + .03f * Sin(t * .4 + i) + .05f * P);
                    // orient along the lane; the beat kicks the roll
                    Q face;
                    // Items in leftward lanes are turned half a turn about Y so their front keeps
                    // facing the camera.
                    if (Facing(ki)) face = Q.Axis(new V3(0, 0, 1), (float)Math.Atan(z) * .6f) * (s < 0 ? Q.Axis(new V3(0, 1, 0), (float)Math.PI) : Q.Id)
                              * Q.Axis(new V3(0, 1, 0), .25f * Sin(t * .21 + i) * s);
                    else if (FrontOn(ki)) face = Q.Axis(new V3(0, 0, 1), (float)Math.Atan(z) * .6f + .12f * Sin(t * 5.236 * .5 + i))
                              * Q.Axis(new V3(0, 1, 0), .18f * Sin(t * .3 + i));
                    else face = Q.Axis(new V3(0, 0, 1), (float)Math.Atan(z) * .5f)
                            * Q.Axis(new V3(0, 1, 0), s * .3f + .15f * Sin(t * .3 + i * .7))
                            * Q.Axis(new V3(1, 0, 0), .1f * Sin(ph) - .08f * nr);
                    arr[i].P = P0; arr[i].R = face;
                    arr[i].S = .105f / dens * (1 + .06f * nr) * (.92f + .16f * Hash(i, 9));
                    arr[i].Glow = .9f * nr + .4f * P;
                    // Calm damps Finish's ambient spin; camera-facing kinds get more of it.
                    arr[i].Calm = (Facing(ki) || FrontOn(ki)) ? .8f : .4f;
                }
            }
            return rows * per;
        }

        // ---- toss: central piece in the middle, items fly in from the edges ----
        int SceneToss(bool toB, float t) {
            float av = Aspect;
            // Items per launcher are 13 / dens rounded, at least 8. There are eight launchers plus
            // index 0; dens 1 gives 1 + 8 × 13 = 105.
            int per = Math.Max(8, (int)Math.Round(13.0 / dens)), n = 1 + 8 * per; Ensure(n);
            var arr = toB ? b : a;
            float beat = Beat(t);
            arr[0].P = new V3(0, .05f + .02f * Sin(t * .5), .3f);
            arr[0].R = Q.Axis(new V3(0, 1, 0), .25f * Sin(t * .3)) * Q.Axis(new V3(0, 0, 1), .06f * Sin(t * .7));
            // Calm 1 makes Finish replace all ambient spin with identity for this piece.
            arr[0].S = .42f * (1 + .02f * beat); arr[0].Glow = .3f + beat; arr[0].Calm = 1;
            for (int L = 0; L < 8; L++) {
                // Launchers 0 to 5 sit at the sides, alternating left (even) and right; 6 and 7
                // throw up from below the frame.
                bool down = L >= 6; float side = (L % 2 == 0) ? -1 : 1;
                V3 bp = down ? new V3(side * .4f * av + .3f * Sin(.1 * t + L), -1.15f, .1f)
                             : new V3(side * (av - .15f), .35f + .18f * (L / 2), -.25f + .1f * (L / 2));
                for (int j = 0; j < per; j++) {
                    int i = 1 + L * per + j;
                    // Offsetting by TOSS / per spaces launches evenly on each launcher. loop
                    // counts completed flights, so salt2 gives every flight a fresh direction.
                    float off = t + (j + Hash(L, 3)) * TOSS / per; int loop = (int)Math.Floor(off / TOSS);
                    float lt = off - loop * TOSS;
                    int salt2 = loop * 31 + i;
                    V3 dir = down ? new V3((Hash(salt2, 4) - .5f) * .8f, 1.05f + .35f * Hash(salt2, 5), .25f * (Hash(salt2, 6) - .3f))
                                  : new V3(-side * (.35f + .55f * Hash(salt2, 4)), .1f + .35f * Hash(salt2, 5), .35f * (Hash(salt2, 6) - .2f));
                    // Ballistic path with gravity .42: position drops .21·lt², matching the
                    // velocity term -.42·lt.
                    V3 P0 = bp + dir * lt + new V3(0, -.21f * lt * lt, 0);
                    V3 vel = dir + new V3(0, -.42f * lt, 0);
                    int ki = Kind[i]; arr[i].P = P0;
                    if (Facing(ki)) arr[i].R = Q.Axis(new V3(0, 0, 1), (float)Math.Atan2(vel.Y, vel.X));
                    else arr[i].R = Q.Axis(new V3(0, 1, 0), lt * (BAR + Hash(salt2, 7)) * (Hash(salt2, 8) < .5f ? -1 : 1))
                                  * Q.Axis(new V3(0, 0, 1), .4f * Sin(lt * 2f + j));
                    // Scale is 0 at launch, full after .4 s and 0 again at lt = TOSS, so the jump
                    // back to the launcher is not seen.
                    float gr = Smooth(lt / .4f) * (1 - Smooth((lt - (TOSS - .8f)) / .8f));
                    arr[i].S = .1f / dens * gr * (.9f + .2f * Hash(i, 9));
                    // A flash of e^(-3·lt) at launch plus a beat delayed .1 s per item slot.
                    arr[i].Glow = Beat(t - .1f * j) * .8f + (float)Math.Exp(-lt * 3);
                    arr[i].Calm = (Facing(ki) || FrontOn(ki)) ? .7f : .5f;
                }
            }
            return n;
        }

        /// <summary>
        /// Rotates v by a unit quaternion using v + w·t + u×t with t = 2(u×v).
        /// </summary>
        public static V3 Rot(Q q, V3 v) { V3 u = new V3(q.X, q.Y, q.Z); V3 t = V3.Cross(u, v) * 2; return v + t * q.W + V3.Cross(u, t); }

        // ---- the ring: loop, then melt into a fleur-de-lis ----
        static V3 Loop(float th, float morph, float t) {
            float s = Sin(th), c = Cos(th);
            // Base loop: a 1.55 by .62 ellipse with time-varying wobbles and a figure-of-eight
            // depth swing.
            V3 cl = new V3(1.55f * c, .62f * s * (1 + .2f * Sin(2 * th + t * .6)) + .1f * Sin(3 * th - t * .8),
                           .42f * Sin(2 * th) + .15f * Cos(3 * th + t * .5));
            V3 fl = fleurShape.At(th / (2 * (float)Math.PI));
            V3 fn = new V3(fl.X, fl.Y, .12f * Sin(3 * th));
            V3 p = V3.Lerp(cl, fn, morph);
            // The overall tilt shrinks to 30% as morph reaches 1, while a Y-axis sway appears only
            // with morph.
            return Rot(Q.Axis(new V3(.3f, 1, .1f), .3f * Sin(t * .17) * (1 - .7f * morph)) * Q.Axis(new V3(1, 0, 0), .2f * Sin(t * .13 + 1) * (1 - .7f * morph))
                       * Q.Axis(new V3(0, 1, 0), .35f * Sin(t * .7) * morph), p);
        }
        /// <summary>
        /// Within the quilt cycle: ring until 8 s, melt over 2.5 s, then fleur-de-lis. The drop
        /// back to 0 when the cycle wraps at 19 is hidden because every item's quilt blend is
        /// already 0 by 16.5 s.
        /// </summary>
        static float Morph(float c) { if (c < 8) return 0; if (c < 10.5f) return Smooth((c - 8) / 2.5f); return 1; }

        public float SwoopAmount(float lt) {
            float s = Mod(lt, CYC);
            // 0 until 2.5 s, rising to 1 by 5.5 s, holding until 13.5 s, falling by 16.5 s. For
            // example, s = 4 gives Smooth(.5) = .5.
            if (s < 2.5f) return 0; if (s < 5.5f) return Smooth((s - 2.5f) / 3); if (s < 13.5f) return 1;
            if (s < 16.5f) return 1 - Smooth((s - 13.5f) / 3); return 0;
        }

        int SceneQuilt(bool toB, float t, float lt) {
            float av = Aspect, ah = 1f;
            float sp = .235f * dens;                  // square grid; side spills off the frame
            // Aspect 1.778 with dens 1 gives 16 by 9 = 144 cells.
            int nx = (int)Math.Ceiling(2 * av / sp), ny = (int)Math.Ceiling(2 * ah / sp);
            int cells = nx * ny; Ensure(cells);
            var arr = toB ? b : a;
            // Items are split into three strands by i % 3; per is the ceiling of cells/3 so each
            // strand spans the full ring.
            int per = (cells + 3 - 1) / 3;
            float c = Mod(lt, CYC), morph = Morph(c);
            // Half diagonal of the frame, so rr runs from 0 at the centre to about 1 at the
            // corners.
            float rx = (float)Math.Sqrt(av * av + ah * ah); // outer radius around (0,0)
            for (int i = 0; i < cells; i++) {
            int xi = i % nx, yi = i / nx;
            V3 g = new V3((xi - (nx - 1) * .5f) * sp, (yi - (ny - 1) * .5f) * sp, 0);
            float rr = g.Len / rx;
            int mk = MaskCell(g); bool sheet = mk > 0;
            // About 14% of cells outside the mask (Hash above .86) become sparkling fill cells.
            bool fill = mk == 0 && Hash(i, 61) > .86f;
            float nr = Beat(t - g.Len * .6f);
            float u = (g.X + av) / (2 * av);
            float wv = Sin(u * 6 - t + g.Y * 1.7), ph2 = Cos(u * 6 - t + g.Y * 1.7);
            // Raising to the 4th power turns the sine into short sharp flashes.
            float sp2 = fill ? (float)Math.Pow(.5 + .5 * Math.Sin(t * 1.6 + Hash(i, 12) * 40), 4) : 0;
            int ki = Kind[i];
            Pose A;
            A.P = g + new V3(0, .02f * wv, (sheet ? .12f : 0) + .08f * wv + .05f * nr);
            A.R = Q.Axis(new V3(0, 1, 0), -.3f * ph2 + (Facing(ki) ? .35f : 0)) * Q.Axis(new V3(1, 0, 0), .1f * Sin(t * .5 + i));
            A.S = .105f / dens * (sheet ? 1.04f + .08f * nr : .92f + .12f * sp2); A.Glow = sheet ? .45f + .5f * nr : .15f + .9f * sp2;
            // The whole part encodes the cell type (rim 4, fill 2, others 6, sparkle 8) and .85 is
            // a strength that TintScale can fade.
            A.A = 0; A.Tint = (mk == 2 ? 2 : (mk == 1 ? 1 : (fill ? 4 : 3))) * 2f + .85f;
            // With 144 cells, per = 48, so i / 3 runs 0 to 47 and each strand covers a full turn,
            // all turning at .16 rad/s.
            int L = i % 3; float th = (float)((i / 3) / (float)per * 2 * Math.PI + t * .16f);
            // Tangent by finite difference over .01 rad.
            V3 P0 = Loop(th, morph, t), P1 = Loop(th + .01f, morph, t), tg = (P1 - P0).Norm;
            V3 nrm = V3.Cross(tg, new V3(0, 0, 1)).Norm, bn = V3.Cross(tg, nrm);
            // Strands 0 and 1 coil around the curve half a turn apart, 6 twists per loop, radius
            // .18 shrinking to .03 at full morph; strand 2 follows the curve.
            if (L < 2) { float e = th * 6 + t * .8f + L * 3.14159f; P0 = P0 + (nrm * Cos(e) + bn * Sin(e)) * (.18f - .15f * morph); }
            Pose B;
            B.P = new V3(P0.X * 1.05f, P0.Y, P0.Z - .15f);
            if (Facing(ki)) {
                // Facing kinds tilt with the path, clamped to ±.6 rad, and turn half a turn when
                // travelling left.
                float cnt = Math.Max(-.6f, Math.Min(.6f, (float)Math.Atan2(tg.Y, Math.Abs(tg.X))));
                B.R = Q.Axis(new V3(0, 0, 1), tg.X < 0 ? -cnt : cnt) * Q.Axis(new V3(0, 1, 0), tg.X < 0 ? (float)Math.PI : 0);
            } else B.R = Q.Axis(new V3(0, 0, 1), -.2f * (float)Math.Atan2(tg.Y, tg.X) * (1 - morph))
                        * Q.Axis(new V3(0, 1, 0), .4f * Sin(th * 2 + t * .4)) * Q.Axis(new V3(1, 0, 0), .15f * Sin(t * .5 + i));
            B.S = (L < 2 ? .12f : .105f) * (1 - .28f * morph) / dens;
            B.Glow = .35f + .65f * (float)Math.Pow(.5 + .5 * Math.Sin(th * 4 - t * 1.6 + L), 4);
            B.A = 0; B.Tint = 0;
            // Per-item swoop weight. Leaving starts at 2.5 s, delayed 1.4·rr, so the centre goes
            // first: at c = 4.3 the centre is at 1 and a corner at Smooth(.25) ≈ .16. The return
            // starts at 13.5 s with random delays of up to 1.3 s. Both branches equal 1 at 13.5 s.
            float blend = c < 2.5f ? 0 : (c < 13.5f ? Smooth((c - 2.5f - 1.4f * rr) / 1.6f) : 1 - Smooth((c - 13.5f - 1.3f * Hash(i, 13)) / 1.7f));
            arr[i].P = V3.Lerp(A.P, B.P, blend) + new V3(0, 0, .6f * Sin(Math.PI * blend)); // a soft lift mid-swoop
            arr[i].R = Q.Slerp(A.R, B.R, blend);
            arr[i].S = A.S + (B.S - A.S) * blend; arr[i].Glow = A.Glow + (B.Glow - A.Glow) * blend; arr[i].Calm = .5f;
            // The grid tint fades out as the item leaves the grid.
            arr[i].Tint = TintScale(A.Tint, 1 - blend);
            }
            return cells;
        }

        // Keeps the even whole part of a tint and fades the remainder by k;
        // tints below 2 give 0.
        public static float TintScale(float w, float k) {
            // Example: w = 6.85, k = .5 gives n = 3 and 6 + .85 × .5 = 6.425.
            float n = (float)Math.Floor(w / 2); return n > 0 ? n * 2 + (w - n * 2) * Math.Max(0, Math.Min(1, k)) : 0;
        }

        int Scene(int id, bool toB, float t, float lt) {
            var arr = toB ? b : a;
            // Clears the whole buffer, including slots past the scene's count, which Evaluate can
            // read as fallbacks.
            for (int i = 0; i < arr.Length; i++) arr[i].Tint = 0; // no tint unless a scene sets it
            if (id == 0) return SceneLanes(toB, t);
            if (id == 1) return SceneToss(toB, t);
            return SceneQuilt(toB, t, lt);
        }

        public int Evaluate(double time, out Pose[] outp, out float swoop) {
            int sid; float local, blend;
            Timeline(time, out sid, out local, out blend);
            float t = (float)time;
            int nid = (sid + 1) % 3;
            // During the fade into the quilt, lnext ran from 0 to TRANS, so starting lt at TRANS
            // keeps the quilt clock continuous across the switch.
            float lt = sid == 2 ? local + TRANS : 0;               // quilt picks up past the transition
            float lnext = nid == 2 ? Math.Max(0, local - (sceneLen - TRANS)) : 0;
            int na = Scene(sid, false, t, lt);
            swoop = sid == 2 ? SwoopAmount(lt) * (1 - blend) : 0; // fades out over the transition
            // Outside a transition only a is filled; b is neither computed nor read.
            if (blend <= 0) { Finish(na, t); outp = a; return na; }
            int nb = Scene(nid, true, t, lnext);
            int n = Math.Max(na, nb); Ensure(n);
            for (int i = 0; i < n; i++) {
                // When one scene has fewer items, the missing side reuses the other scene's pose
                // with scale 0, so extra items grow from or shrink to nothing in place.
                Pose pa = i < na ? a[i] : b[i];
                Pose pb = i < nb ? b[i] : a[i];
                float sa = i < na ? pa.S : 0, sb = i < nb ? pb.S : 0;
                // each item starts its hand-over at its own moment
                float k = Smooth((blend - .35f * Hash(i, 17)) / .65f);
                // items arc up and out mid-transition
                float roll = Sin(Math.PI * k);
                // Writing a[i] in place is sound because each step reads only index i before
                // overwriting it. roll peaks at k = .5, lifting .16 up and .5 forward.
                a[i].P = V3.Lerp(pa.P, pb.P, k) + new V3(0, .16f * roll * roll, .5f * roll);
                a[i].R = Q.Slerp(pa.R, pb.R, k);
                a[i].S = sa + (sb - sa) * k;
                a[i].Glow = pa.Glow + (pb.Glow - pa.Glow) * k + .6f * roll * roll; // brighter mid-transition
                a[i].Calm = pa.Calm + (pb.Calm - pa.Calm) * k;
                float tintOut = i < na ? pa.Tint : 0, tintIn = i < nb ? pb.Tint : 0;
                // The old tint's strength fades over the first half; the new type's whole part
                // takes over at k = .5 and its strength rises.
                a[i].Tint = k < .5f ? TintScale(tintOut, 1 - 2 * k) : TintScale(tintIn, 2 * k - 1);
            }
            Finish(n, t); outp = a; return n;
        }

        static Q Spin(int i, float t) {
            // Three small per-item wobbles, each at its own hashed frequency and phase.
            Q ambient = Q.Axis(new V3(0, 1, 0), .32f * Sin(t * (.4 + .3 * Hash(i, 21)) + i))
                      * Q.Axis(new V3(1, 0, 0), .1f * Sin(t * (.36 + .26 * Hash(i, 22)) + 2 * i))
                      * Q.Axis(new V3(0, 0, 1), .07f * Sin(t * (.31 + .26 * Hash(i, 31)) + 3 * i));
            // rare: some items make a smooth full turn early in their own cycle
            float cyc = 9 + 8 * Hash(i, 26), x = t / cyc + Hash(i, 27) * 7;
            // Each item has its own cycle of 9 to 17 s with a hashed offset. cycN numbers the
            // cycle, and lt is the fraction elapsed.
            int cycN = (int)Math.Floor(x); float lt = x - cycN;
            int salt = cycN * 7919 + i * 31;
            float pause = (3 + 1.5f * Hash(salt, 28)) / cyc; // 3 to 4.5 seconds
            // About 30% of cycles turn during their first pause fraction.
            if (Hash(salt, 29) < .3f && lt < pause) {
                float w = .5f - .5f * Cos(Math.PI * lt / pause); // smooth ends, no pop
                ambient = ambient * Q.Axis(new V3(0, 1, 0), w * (float)(2 * Math.PI) * (Hash(salt, 34) < .5f ? -1 : 1)); // full turn either way
            }
            return ambient;
        }

        void Finish(int n, float t) {
            for (int i = 0; i < n; i++) {
                int ki = Kind[i];
                // Calm below .3 is raised to .3, so at least 30% of the spin is removed. Calm 1
                // removes it all, because Slerp then yields identity.
                float shown = Math.Max(a[i].Calm, .3f);
                // Front-facing kinds and kind 0 keep at most 25% of the ambient spin.
                if (FrontOn(ki) || Facing(ki) || ki == 0) shown = Math.Max(shown, .75f);
                // Post-multiplying applies the spin in the item's own frame, after the scene and
                // blend rotations.
                a[i].R = a[i].R * Q.Slerp(Spin(i, t), Q.Id, shown);
                // two kinds carry an extra sway of their own
                if (ki == 6) a[i].R = a[i].R * Q.Axis(new V3(0, 1, 0), .6f * Sin(t * .8 + Hash(i, 56) * 6.28));
                else if (ki == 1) a[i].R = a[i].R * Q.Axis(new V3(0, 0, 1), .15f * Sin(t * 1.3 + Hash(i, 55) * 6.28));
                // A oscillates in [-1, 1] for kind 7 and is 0 for every other kind.
                a[i].A = ki == 7 ? Sin(t * 1.5 + Hash(i, 61) * 6.28) : 0;
            }
        }

        /// <summary>
        /// k must be in 0 to KINDS-1, or the array index throws.
        /// </summary>
        public float KindSize(int k) { return KSIZE[k]; }
    }
}
