/*
 * Lays out a pose for every figure in three repeating scenes and cross-fades from each scene into
 * the next. Evaluate asks Timeline for the current scene, its local time and the fade amount. It
 * writes the current scene into buffer a and, while fading, the next scene into b, then blends b
 * into a. Finish then adds per-figure spin and kind animation. The buffers a, b and Kind grow
 * through Ensure and are reused between calls, and the returned array is a itself. The pumpkin and
 * hand curves are static and are built by the first constructor call; Palette follows the same
 * timeline to fade colours.
 */
using System;

namespace HarvestSaver
{
    /// <summary>
    /// The three scenes and how the figures hand off to each other.  A seamless loop: parade → gathering →
    /// wind (all three shapes) → back to the parade.
    /// </summary>
    internal class Choreo
    {
        public const float CAM_D = 3.0f;
        /// <summary>Number of figure kinds.</summary>
        public const int KINDS = 9;
        private const float TRANS = 4.5f;             // cross-fade length in seconds
        private const float HS  = 0.80f;              // handshape scale
        private const float HOY = -0.30f;             // handshape height offset
        private const float CYC = 19f;                // wind scene cycle, seconds

        /// <summary>
        /// Scenes treat the view as spanning -Aspect..Aspect horizontally and -1..1 vertically, and
        /// size their grids from it, so changing it changes figure counts on the next Evaluate.
        /// </summary>
        public float Aspect;
        /// <summary>
        /// Multiplies every spacing, so a larger value gives fewer figures, and divides every
        /// figure scale.
        /// </summary>
        private readonly float dens;
        /// <summary>
        /// Seconds per scene, including the TRANS seconds at its end in which it fades into the
        /// next scene.
        /// </summary>
        private readonly float sceneLen;
        /// <summary>
        /// a holds the current scene and the final output; b holds the incoming scene during a
        /// fade. Ensure keeps both the same length as Kind.
        /// </summary>
        private Pose[] a = new Pose[0], b = new Pose[0];
        /// <summary>
        /// Kind depends only on the index through Hash(i, 1), so figure i keeps its kind across
        /// scenes and frames.
        /// </summary>
        public int[] Kind = new int[0];
        private static Curve pumpkin, hand;            // shared curve cache (the wind loop reads it too)

        public Choreo(float aspect, Settings st)
        {
            Aspect = aspect;
            dens = st.DensityScale;
            sceneLen = st.SceneSeconds;
            BuildCurves();
        }
        // ---------------------------------------------------------- helpers
        private static float Hash(int i, int salt)
        {
            // Takes the fractional part of a scaled sine, giving a repeatable value in [0,1) per
            // (i, salt); different salts give unrelated streams for the same index.
            double x = Math.Sin(i * 12.9898 + salt * 78.233) * 43758.5453;
            return (float)(x - Math.Floor(x));
        }
        /// <summary>
        /// Clamped smoothstep; for example 0.25 gives 0.15625 and 0.5 gives 0.5.
        /// </summary>
        private static float Smooth(float x) { x = Math.Max(0f, Math.Min(1f, x)); return x * x * (3f - 2f * x); }
        private static float Sin(double x) { return (float)Math.Sin(x); }
        private static float Cos(double x) { return (float)Math.Cos(x); }
        /// <summary>
        /// Unlike %, the result is in [0,m) for positive m; for example Mod(-0.5, 1.2) is 0.7.
        /// </summary>
        private static float Mod(float x, float m) { float r = x % m; return r < 0 ? r + m : r; }
        /// <summary>Beat envelope: three pulses per 1.2 s bar.</summary>
        public static float Beat(float t)
        {
            // Gaussian pulses at 0.05 s, 0.62 s and 0.82 s into the bar, peaking near 1, 0.55 and
            // 0.75.
            float ph = Mod(t, 1.2f);
            return (float)(Math.Exp(-Math.Pow((ph - 0.05) / 0.05, 2)) +
                           0.55 * Math.Exp(-Math.Pow((ph - 0.62) / 0.045, 2)) +
                           0.75 * Math.Exp(-Math.Pow((ph - 0.82) / 0.05, 2)));
        }
        /// <summary>
        /// Indexed by kind; KindSize does no range check, so k must be 0..KINDS-1.
        /// </summary>
        private static readonly float[] KSIZE = { 1.15f, 1.0f, 1.05f, 1.15f, 1.15f, 1.1f, 0.95f, 1.3f, 0.8f };
        public float KindSize(int k) { return KSIZE[k]; }
        /// <summary>
        /// The weights add up to 1.00, so PickKind maps a Hash value in [0,1) onto the nine kinds
        /// in these proportions.
        /// </summary>
        private static readonly float[] KWEIGHT = { 0.17f, 0.11f, 0.11f, 0.10f, 0.10f, 0.10f, 0.12f, 0.10f, 0.09f };
        /// <summary>Type by the inverse-CDF of KWEIGHT.</summary>
        private static int PickKind(float h)
        {
            float c = 0f;
            // For example h = 0.30 passes the running totals 0.17 and 0.28 and stops at 0.39,
            // giving kind 2.
            for (int k = 0; k < KINDS; k++) { c += KWEIGHT[k]; if (h < c) return k; }
            // Reached only if float rounding leaves the total just below h.
            return KINDS - 1;
        }
        /// <summary>
        /// Grows all three arrays to at least n, at least doubling, so repeated small growths stay
        /// cheap; existing kinds keep their values.
        /// </summary>
        private void Ensure(int n)
        {
            if (a.Length >= n) return;
            // For example, a length of 100 and a need of 120 give a capacity of 200.
            int cap = Math.Max(n, a.Length * 2);
            Array.Resize(ref a, cap); Array.Resize(ref b, cap);
            int old = Kind.Length;
            Array.Resize(ref Kind, cap);
            for (int i = old; i < cap; i++) Kind[i] = PickKind(Hash(i, 1));
            Kind[0] = 0;                              // the first figure is always a pumpkin
        }

        /// <summary>Current scene, seconds into it, and the cross-fade amount towards the next scene.</summary>
        public void Timeline(double t, out int scene, out float local, out float blend)
        {
            // Scenes run 0, 1, 2 and repeat; for non-negative t the scene is in 0..2. With
            // sceneLen 30 and t = 88, the scene is 2 and local is 28.
            double q = t / sceneLen;
            scene = ((int)Math.Floor(q)) % 3;
            local = (float)(t - Math.Floor(q) * sceneLen);
            // Continuing that example, the fade starts at 25.5 s, so blend is Smooth(2.5 / 4.5) ≈
            // 0.58. It reaches 1 at the scene's end and then drops to 0 as the next scene becomes
            // current.
            blend = local > sceneLen - TRANS ? Smooth((local - (sceneLen - TRANS)) / TRANS) : 0f;
        }
        /// <summary>
        /// Returns a new nine-float array of three RGB colours, moving from the current scene's set
        /// to the next scene's by the fade amount.
        /// </summary>
        public float[] Palette(double t)
        {
            int s; float local, fade;
            Timeline(t, out s, out local, out fade);
            // r0,g0,b0 · r1,g1,b1 · r2,g2,b2 — three colours per scene.
            float[][] scenes = {
                new float[]{1.00f, 0.42f, 0.06f,  1.00f, 0.76f, 0.28f,  0.30f, 0.10f, 0.03f },
                new float[]{0.95f, 0.10f, 0.14f,  1.00f, 0.58f, 0.15f,  0.28f, 0.04f, 0.09f },
                new float[]{1.00f, 0.66f, 0.12f,  0.62f, 0.75f, 0.25f,  0.32f, 0.12f, 0.04f }
            };
            float[] A = scenes[s], B = scenes[(s + 1) % 3];
            float[] p = new float[9];
            for (int i = 0; i < 9; i++) p[i] = A[i] + (B[i] - A[i]) * fade;
            return p;
        }

        // ---------------------------------------------------------- the scenes
        /// <summary>I. The parade: ranks of figures marching diagonally across the screen, bobbing
        /// to a beat that spreads out from a wandering point.</summary>
        private int SceneParade(bool toB, float t)
        {
            // H is the half-height of the view.
            float aspect = Aspect, H = 1f;
            // The march heads mostly along +X with a slight upward slant; side is that direction
            // turned 90° in the XY plane.
            V3 fwd = new V3(1f, 0.12f, 0f).Norm;
            V3 side = new V3(-fwd.Y, fwd.X, 0f);
            float sp = 0.31f * dens, rankGap = 0.30f * dens;
            // reach and across are the screen rectangle's half-extents along fwd and side, plus
            // margins, so the tilted grid covers the view.
            float reach = aspect * Math.Abs(fwd.X) + H * Math.Abs(fwd.Y) + 0.45f;
            float across = aspect * Math.Abs(side.X) + H * Math.Abs(side.Y) + 0.35f;
            // With aspect 1.6 and dens 1, reach ≈ 2.16 and across ≈ 1.53, giving 14 columns, 11
            // ranks and 154 figures.
            int ranks = (int)Math.Ceiling(2 * across / rankGap);
            int cols = (int)Math.Ceiling(2 * reach / sp);
            int n = ranks * cols;
            Ensure(n);
            Pose[] O = toB ? b : a;
            // Positions wrap modulo span, so a figure leaving one end of its rank reappears at the
            // other end.
            float span = cols * sp;
            // Wandering point from which each beat spreads outward.
            V3 sweeper = new V3(0.55f * aspect * Sin(0.13 * t), 0.5f * Sin(0.09 * t + 2.0), 0f);
            for (int i = 0; i < n; i++)
            {
                int r = i / cols, c = i % cols;
                float rate = 0.12f + 0.16f * Hash(r, 3);
                // Each rank moves at its own rate with its own hashed offset; the result lies in
                // [-span/2, span/2).
                float along = Mod(c * sp + t * rate + Hash(r, 5) * span, span) - span / 2;
                float gait = (float)(t * (1.4 + 0.6 * Hash(r, 6)) + Hash(i, 8) * 3);
                // The absolute sine gives one hop every gait unit.
                float amp = Math.Abs(Sin(Math.PI * gait));
                float off = (r - (ranks - 1) * 0.5f) * rankGap;
                V3 p = fwd * along + side * off + new V3(0, 0.07f * amp, 0);
                // The beat is delayed 0.55 s per unit of distance from the sweeper, so pulses
                // travel outward as rings.
                float bt = Beat(t - (p - sweeper).Len * 0.55f);
                p += new V3(0, 0, 0.30f * bt - 0.05f + 0.05f * Sin(t * 0.7 + i));
                Q rot = Q.Axis(new V3(0, 0, 1), -0.18f * Cos(Math.PI * gait))
                      * Q.Axis(new V3(0, 1, 0), 0.45f * Sin(t * 0.5 + i * 0.9))
                      * Q.Axis(new V3(1, 0, 0), 0.20f * Cos(t * 0.8 + i) - 0.40f * bt);
                O[i].P = p; O[i].R = rot;
                // Base scale 0.105/dens, up to 40% larger on the beat, and varied per figure over
                // 0.92..1.08.
                O[i].S = 0.105f / dens * (1 + 0.4f * bt) * (0.92f + 0.16f * Hash(i, 9));
                // Finish pulls the figure's spin towards none by the Calm amount.
                O[i].Glow = 0.9f * bt; O[i].Calm = 0.25f;
            }
            return n;
        }
        /// <summary>II. A large central figure ringed by counter-rotating rings of smaller figures
        /// that follow the pumpkin outline.</summary>
        private int SceneGathering(bool toB, float t)
        {
            float aspect = Aspect;
            V3 center = new V3(0.3f * aspect * Sin(0.11 * t), 0.22f * Sin(0.153 * t + 1.0), 0);
            float sp = 0.36f * dens, rankGap = 0.52f;
            // With aspect 1.6, reachX ≈ (1.887 + 0.48 + 0.30) / 0.5 ≈ 5.33, which gives nRank =
            // ceil(4.81 / 0.36) + 1 = 15 rings.
            float reachX = ((float)Math.Sqrt(aspect * aspect + 1f) + 0.30f * aspect + 0.30f) / 0.5f;
            float perimeter = pumpkin.Len;
            int nRank = (int)Math.Ceiling((reachX - rankGap) / sp) + 1;
            int n = 1;
            for (int r = 0; r < nRank; r++)
                n += Math.Max(6, (int)Math.Round(perimeter * (rankGap + r * sp) / (0.25f * dens)));
            Ensure(n);
            Pose[] O = toB ? b : a;
            float hb = Beat(t);
            // Ensure sets Kind[0] to 0, so this central figure is always kind 0; Calm 1 lets
            // Finish remove its spin entirely.
            O[0].P = center + new V3(0, -0.02f, 0.2f);
            O[0].R = Q.Axis(new V3(0, 1, 0), 0.45f * Sin(t * 0.5)) * Q.Axis(new V3(1, 0, 0), 0.15f * Sin(t * 0.37));
            O[0].S = 0.36f * (1 + 0.12f * hb); O[0].Glow = hb; O[0].Calm = 1f;
            int idx = 1;
            for (int r = 0; r < nRank; r++)
            {
                float rank = rankGap + r * sp;
                int count = Math.Max(6, (int)Math.Round(perimeter * rank / (0.25f * dens)));
                // The rate is divided by perimeter*rank, the same product that sets count, so it
                // shrinks as rings grow. Even rings take the positive sign and odd rings the
                // negative, which makes neighbours counter-rotate.
                float speed = (0.10f + 0.18f * Hash(r, 7)) / (perimeter * rank) * (r % 2 == 0 ? 1 : -1);
                // The beat is delayed 0.08 s per ring so it ripples outward, and the ring radius
                // swells by up to 3% on it.
                float diroff = Hash(r, 11), bt = Beat(t - 0.08f * r), rad = rank * (1 + 0.03f * bt);
                for (int j = 0; j < count; j++, idx++)
                {
                    float phi;
                    V3 outline = pumpkin.At(diroff + speed * t + (float)j / count, out phi);
                    float amp = Math.Abs(Sin(t * 2.2 + j * 0.9 + r));
                    O[idx].P = center + outline * rad + new V3(0, 0.03f * amp, 0.07f * Sin(phi * 3 + t + j) + 0.25f * bt);
                    // The yaw sign follows the ring's direction of travel.
                    O[idx].R = Q.Axis(new V3(0, 0, 1), 0.25f * Sin(phi + t))
                             * Q.Axis(new V3(0, 1, 0), (speed > 0 ? 0.5f : -0.5f) + 0.35f * Sin(t * 0.9 + j * 1.3 + r))
                             * Q.Axis(new V3(1, 0, 0), -0.4f * bt);
                    O[idx].S = 0.10f / dens * (1 + 0.32f * bt) * (0.92f + 0.16f * Hash(idx, 9));
                    O[idx].Glow = bt; O[idx].Calm = 0.6f;
                }
            }
            return n;
        }
        // ------------------------------------------------- III. the swoop-up
        public static V3 Rot(Q q, V3 v)                   // q applied to v
        {
            // Canonical quaternion vector form: t = 2 * cross(u, v); v' = v + q.w*t + cross(u, t).
            V3 u = new V3(q.X, q.Y, q.Z);
            V3 tq = V3.Cross(u, v) * 2f;
            return v + tq * q.W + V3.Cross(u, tq);
        }

        /// <summary>A point on the wind loop: a tilted wobbling oval that morphs into the hand
        /// outline as morph goes from 0 to 1.</summary>
        private static V3 Loop(float th, float morph, float t)
        {
            // th is an angle in radians. The oval is 1.5 by 0.72 with a three-lobed wobble that
            // drifts with t.
            float cs = Sin(th), cc = Cos(th);
            V3 lo = new V3(1.5f * cc, 0.72f * cs + 0.14f * Sin(3f * th + t * 0.8),
                           0.45f * cs + 0.2f * Cos(2f * th));
            float ph;
            V3 onHand = hand.At(th / (float)(2 * Math.PI), out ph);
            V3 hp = new V3(onHand.X, onHand.Y, 0.2f * Sin(2f * th));
            V3 p = V3.Lerp(lo, hp, morph);
            // The tilt shrinks to 40% at full morph, leaving the hand shape less skewed.
            Q tilt = Q.Axis(new V3(0.3f, 1, 0.1f), 0.30f * Sin(t * 0.21) * (1 - 0.6f * morph))
                   * Q.Axis(new V3(1, 0, 0), 0.22f * Sin(t * 0.17 + 1.0) * (1 - 0.6f * morph));
            return Rot(tilt, p);
        }
        /// <summary>
        /// Stays at 1 from 10 s to the end of the cycle. The drop back to 0 at 19 s is not seen,
        /// because lift has returned every figure to rest by 16.5 s.
        /// </summary>
        private static float Morph(float c)                // seconds within the 19s cycle
        {
            if (c < 8f) return 0f;
            if (c < 10f) return Smooth((c - 8f) / 2f);
            return 1f;
        }
        /// <summary>Lean + rise amounts within a cycle: 0 before 2.5s, 1 from 5.5s to 13.5s,
        /// ramping over 2.5-5.5s / 13.5-16.5s.</summary>
        public float SwoopAmount(float lt) { float c = Mod(lt, CYC); if (c < 2.5f) return 0f; if (c < 5.5f) return Smooth((c - 2.5f) / 3f); if (c < 13.5f) return 1f; if (c < 16.5f) return 1f - Smooth((c - 13.5f) / 3f); return 0f; }
        private int SceneWind(bool toB, float t, float lt)
        {
            float aspect = Aspect, H = 1f, sp = 0.255f * dens;
            // With aspect 1.6 and dens 1 this gives 13 columns by 8 rows, 104 figures.
            int cols = (int)Math.Ceiling(2 * aspect / sp), rows = (int)Math.Ceiling(2 * H / sp);
            int n = cols * rows;
            Ensure(n);
            Pose[] O = toB ? b : a;
            // Figures are assigned to the three roles round-robin and keep them all cycle.
            int perRole = (n + 3 - 1) / 3;
            float cy = Mod(lt, CYC), morph = Morph(cy);
            // Half-diagonal of the view, so rad runs from 0 at the centre to about 1 at the
            // corners.
            float md = (float)Math.Sqrt(aspect * aspect + H * H);
            for (int i = 0; i < n; i++)
            {
                int cx = i % cols, rw = i / cols;
                V3 s = new V3((cx - (cols - 1) * 0.5f) * sp,
                              (rw - (rows - 1) * 0.5f) * sp, 0);
                float rad = s.Len / md;
                // Undoes the HS scale and HOY offset that BuildCurves gives the hand curve, then
                // compares the radius with HandR at that angle. Resting figures inside the hand
                // silhouette are raised and brighter.
                float xh = s.X / HS, yh = (s.Y - HOY) / HS;
                bool inside = Math.Sqrt(xh * xh + yh * yh) < HandR(Math.Atan2(yh, xh));
                float bt = Beat(t - s.Len * 0.6f);
                Pose rest = new Pose();
                rest.P = s + new V3(0, 0, (inside ? 0.12f : 0f) + 0.07f * bt);
                rest.R = Q.Axis(new V3(1, 0, 0), 0.25f * Sin(6.0 * rad - 2.0 * t))
                       * Q.Axis(new V3(0, 1, 0), 0.2f * Sin(t * 0.8 + i));
                rest.S = 0.105f / dens * (inside ? 1.1f + 0.2f * bt : 1f);
                rest.Glow = inside ? 0.45f + 0.55f * bt : 0.25f * bt;
                rest.A = 0;

                int assign = i % 3;
                // Position along the loop for this figure's role; for example i = 7 is role 1 with
                // uu = 2/35.
                float uu = (float)(i / 3) / perRole;
                float th = (float)(uu * 2 * Math.PI + t * 0.2f);
                V3 lp = Loop(th, morph, t);
                // A forward difference of 0.01 rad gives the direction of travel along the loop.
                V3 ahead = Loop(th + 0.01f, morph, t) - lp;
                V3 d = ahead.Norm;
                // e1 and e2 form a frame across the direction of travel, used to coil figures
                // around the loop's centre line.
                V3 e1 = V3.Cross(d, new V3(0, 0, 1)).Norm, e2 = V3.Cross(d, e1);
                // Roles 0 and 1 coil half a turn apart on opposite sides of the centre line, while
                // role 2 rides on it. The coil radius shrinks from 0.19 to 0.04 as morph reaches
                // 1.
                if (assign < 2)
                {
                    float sw = th * 7f + t * 1.3f + assign * 3.14159f;
                    lp += (e1 * Cos(sw) + e2 * Sin(sw)) * (0.19f - 0.15f * morph);
                }
                Pose land = new Pose();
                land.P = new V3(lp.X * 1.05f, lp.Y, lp.Z - 0.15f);
                land.R = Q.Look(ahead) * Q.Axis(new V3(0, 0, 1), t * 1.5f + i);
                land.S = (assign < 2 ? 0.12f : 0.105f) * (1 - 0.25f * morph) / dens;
                // Raising to the fourth power sharpens four bright bands per turn that travel
                // around the loop.
                land.Glow = 0.35f + 0.65f * (float)Math.Pow(0.5 + 0.5 * Math.Sin(th * 4f - t * 2.5 + assign), 4);
                land.A = 0;

                float lift;
                // Lift-off starts at 2.5 s and is staggered outward, so corner figures start about
                // 1.4 s after the centre and each takes 1.6 s. Landing starts at 13.5 s with a
                // hashed delay of up to 1.3 s and takes 1.7 s.
                if (cy < 2.5f) lift = 0;
                else if (cy < 13.5f) lift = Smooth((cy - 2.5f - 1.4f * rad) / 1.6f);
                else lift = 1 - Smooth((cy - 13.5f - 1.3f * Hash(i, 13)) / 1.7f);
                // The sine adds an arc that is 0.9 high halfway between rest and loop.
                O[i].P = V3.Lerp(rest.P, land.P, lift) + new V3(0, 0, 0.9f * (float)Math.Sin(Math.PI * lift));
                O[i].R = Q.Slerp(rest.R, land.R, lift);
                O[i].S = rest.S + (land.S - rest.S) * lift;
                O[i].Glow = rest.Glow + (land.Glow - rest.Glow) * lift;
                // Calm falls to 0 on the loop, so Finish gives figures their full spin there
                // unless their kind sets a minimum.
                O[i].Calm = 0.3f * (1 - lift);
            }
            return n;
        }
        private int Scene(int id, bool toB, float t, float lt)
        {
            // Any id other than 0 or 1 selects the wind scene.
            return id == 0 ? SceneParade(toB, t) : id == 1 ? SceneGathering(toB, t) : SceneWind(toB, t, lt);
        }
        /// <summary>Lays out all figures for the given time, cross-fading between scenes.</summary>
        public int Evaluate(double time, out Pose[] outp, out float swoop)
        {
            int s; float u, fade;
            Timeline(time, out s, out u, out fade);
            float t = (float)time;
            // The wind scene's clock starts while it fades in: lpn reaches TRANS at the end of the
            // fade. When scene 2 becomes current, lps = u + TRANS continues from that TRANS, so
            // the cycle does not jump.
            int nx = (s + 1) % 3; float lps = s == 2 ? u + TRANS : 0; float lpn = nx == 2 ? Math.Max(0f, u - (sceneLen - TRANS)) : 0;
            int nCur = Scene(s, false, t, lps);
            // Nonzero only in scene 2, and faded out as the parade takes over.
            swoop = s == 2 ? SwoopAmount(lps) * (1 - fade) : 0;
            // Without a fade only a is filled and b is left as it was.
            if (fade <= 0f) { Finish(nCur, t); outp = a; return nCur; }
            int nNext = Scene(nx, true, t, lpn);
            int N = Math.Max(nCur, nNext);
            Ensure(N);
            for (int i = 0; i < N; i++)
            {
                // An index beyond one scene's count takes its pose from the other scene, with
                // scale 0 on the empty side, so extra figures grow from nothing or shrink to
                // nothing in place.
                Pose p = i < nCur ? a[i] : b[i], q = i < nNext ? b[i] : a[i];
                float sp = i < nCur ? p.S : 0, sq = i < nNext ? q.S : 0;
                // Each figure starts up to 0.35 of the fade late and takes 0.65 of it. A figure
                // with hash near 1 starts at fade 0.35, and every m reaches 1 when fade is 1.
                float m = Smooth((fade - 0.35f * Hash(i, 17)) / 0.65f);
                // The sine adds a hop 0.8 high midway through each figure's swap.
                a[i].P = V3.Lerp(p.P, q.P, m) + new V3(0, 0, 0.8f * (float)Math.Sin(Math.PI * m));
                a[i].R = Q.Slerp(p.R, q.R, m);
                a[i].S = sp + (sq - sp) * m;
                a[i].Glow = p.Glow + (q.Glow - p.Glow) * m;
                a[i].Calm = p.Calm + (q.Calm - p.Calm) * m;
            }
            Finish(N, t);
            // outp is the internal buffer a, which the next Evaluate overwrites.
            outp = a;
            return N;
        }
        // --------------------------------------------------------- behaviours
        private static Q Spin(int i, float t)
        {
            // Three wobbles about Y, X and Z, each with its own hashed frequency and phase per
            // figure.
            Q qs = Q.Axis(new V3(0, 1, 0), 1.0f * Sin(t * (1 + .8 * Hash(i, 21)) + i))
                 * Q.Axis(new V3(1, 0, 0), 0.6f * Sin(t * (.8 + .7 * Hash(i, 22)) + 2 * i))
                 * Q.Axis(new V3(0, 0, 1), 0.5f * Sin(t * (.6 + .5 * Hash(i, 31)) + 3 * i));
            // About a fifth of figures also tumble continuously about one of FLIP_AXES, in a
            // hashed direction.
            if (Hash(i, 23) < 0.2f)
            {
                V3 ax = FLIP_AXES[(int)(Hash(i, 32) * FLIP_AXES.Length) % FLIP_AXES.Length];
                qs = qs * Q.Axis(ax, t * (2f + 2.5f * Hash(i, 24)) * (Hash(i, 25) < .5 ? -1 : 1));
            }
            // Occasional quick flip (one or two turns) about a random axis, eased in and out.
            float P1 = 2.8f + 3.4f * Hash(i, 26);
            // f counts flip periods of P1 seconds, between 2.8 and 6.2, with a per-figure offset;
            // c1 is the period number and ph1 the phase within it.
            float f = t / P1 + Hash(i, 27) * 7f;
            int c1 = (int)Math.Floor(f);
            float ph1 = f - c1;
            // Hashing on period and figure together lets each period decide anew whether to flip
            // (60%), how long to take, and which axis and direction to use.
            int k0 = c1 * 7919 + i * 31;
            // A flip lasts 0.75..1.35 s, expressed as a fraction of the period.
            float D1 = (0.75f + 0.6f * Hash(k0, 28)) / P1;
            if (Hash(k0, 29) < 0.6f && ph1 < D1)
            {
                float x = ph1 / D1;
                // Cubic ease-in-out from 0 to 1; x = 0.5 gives 0.5.
                float e = x < 0.5f ? 4 * x * x * x : 1 - (float)Math.Pow(-2 * x + 2, 3) / 2;
                // Turns are whole multiples of 2π, so a flip ends where it started and the
                // orientation does not jump.
                float mult = Hash(k0, 30) < 0.3f ? 2f : 1f;
                V3 ax = FLIP_AXES[(int)(Hash(k0, 33) * FLIP_AXES.Length) % FLIP_AXES.Length];
                qs = qs * Q.Axis(ax, e * mult * 2 * (float)Math.PI * (Hash(k0, 34) < .5 ? -1 : 1));
            }
            return qs;
        }
        private static float Gobble(int i, float t)
        {
            // Over a 3.2..6.2 s period: ramps up over 0.25 s, wobbles ±0.15 for two cycles over
            // 0.7 s, ramps down over 0.4 s, then rests at 0.
            float P = 3.2f + 3f * Hash(i, 44);
            float u = Mod(t + Hash(i, 45) * P, P);
            if (u < 0.25f) return Smooth(u / 0.25f);
            if (u < 0.95f) return 1f + 0.15f * Sin((u - .25f) / .7f * 4f * Math.PI);
            if (u < 1.35f) return 1f - Smooth((u - .95f) / .4f);
            return 0;
        }
        /// <summary>
        /// Per finger: the angle in radians, the length added to the palm radius, and the angular
        /// width of its Gaussian bump; HandR reads all three.
        /// </summary>
        private static readonly double[] FING = { 2.60, 2.02, 1.48, 0.95, 3.55 };
        private static readonly double[] FLEN = { 0.86, 1.02, 1.02, 0.86, 0.55 };
        private static readonly double[] FWID = { 0.19, 0.17, 0.17, 0.19, 0.24 };
        private static float Wave(int i, float t)
        {
            // Within a 4..7 s period, it is active for 2.4 s with 0.3 s fades at each end and
            // oscillates as sin(9u), giving values in -1..1.
            float P = 4f + 3f * Hash(i, 46);
            float u = Mod(t + Hash(i, 47) * P, P);
            if (u > 2.4f) return 0;
            float e = Smooth(u / 0.3f) * Smooth((2.4f - u) / 0.3f);
            return e * Sin(u * 9.0);
        }
        private static readonly V3[] FLIP_AXES = { new V3(1, 0, 0), new V3(0, 1, 0), new V3(0, 0, 1),
            new V3(1, 1, 0), new V3(1, 0, 1), new V3(0, 1, 1), new V3(1, -1, 0.5f) };
        /// <summary>Adds each figure's own spin and its kind's animation to the laid-out poses.</summary>
        private void Finish(int n, float t)
        {
            for (int i = 0; i < n; i++)
            {
                int k = Kind[i];
                Q spin = Spin(i, t);
                float calm = a[i].Calm;
                // Kind 0 keeps at least 0.35 calm and kinds 3 and 4 at least 0.6, so their spin is
                // always damped.
                if (k == 0) calm = Math.Max(calm, 0.35f);
                else if (k == 3 || k == 4) calm = Math.Max(calm, 0.6f);
                // Slerps the spin towards the identity by calm; 1 cancels it entirely.
                if (calm > 0) spin = Q.Slerp(spin, Q.Id, calm);
                // The spin is multiplied on the right of the layout rotation.
                a[i].R = a[i].R * spin;
                if (k == 0)
                {
                    a[i].A = Gobble(i, t);
                    // While gobbling, glow is at least half the animation amount.
                    a[i].Glow = Math.Max(a[i].Glow, 0.5f * Math.Min(1f, a[i].A));
                }
                else if (k == 3 || k == 4) a[i].A = Wave(i, t);
                else a[i].A = 0;
            }
        }
        private static void BuildCurves()
        {
            // Static and built once; later instances reuse the same curves.
            if (pumpkin != null) return;
            pumpkin = new Curve(PumpkinR, 1.1789473f, 0.9263158f, 0f);
            // HS and HOY are also used by SceneWind's inside test, so both stay aligned with this
            // curve.
            hand = new Curve(HandR, HS, HS, HOY);
        }
        // Pumpkin outline: four shallow lobes with a small notch at the top.
        public static double PumpkinR(double th)
        {
            // Angular offset from the top (π/2), wrapped to [-π, π) for th ≥ -π/2, and used for
            // the notch.
            double d = (th - Math.PI / 2 + Math.PI) % (2 * Math.PI) - Math.PI;
            // |cos 4θ| peaks eight times per turn, giving radii of 0.93..1.00; the notch subtracts
            // up to 0.08, so the top radius is 0.92.
            return 0.93 + 0.07 * Math.Abs(Math.Cos(4 * th))
                   - 0.08 * Math.Exp(-Math.Pow(d / 0.16, 2));
        }
        // Hand outline: a round palm with five fingers.
        public static double HandR(double th)
        {
            double r = 0.45;
            for (int k = 0; k < 5; k++)
            {
                // Adding 3π keeps the dividend positive for angles from Atan2, so d is the wrapped
                // offset from finger k in [-π, π).
                double d = (th - FING[k] + 3 * Math.PI) % (2 * Math.PI) - Math.PI;
                // Gaussian bumps on a 0.45 palm; at th = 2.02 the second finger gives about 0.45 +
                // 1.02 = 1.47, and the other fingers add almost nothing.
                r += FLEN[k] * Math.Exp(-(d / FWID[k]) * (d / FWID[k]));
            }
            return r;
        }
    }
}
