/*
 * Computes a pose for every animal in a crowd at any moment. The crowd cycles through three
 * scenes: rows crossing the screen, five spiral arms, and a floor grid that lifts into a flying
 * loop. Each frame, Evaluate calls Timeline to pick the scene, its local time and the cross-fade
 * weight, and Scene fills buffer a with that scene. During a fade, Scene also fills b with the
 * next scene, the two are blended slot by slot into a, and Finish then adds shared sway, turns and
 * the per-kind A signal. Ensure grows the slots, their kinds and both buffers together, so slot i
 * is the same individual in every scene, and traits come from Hash rather than a random generator,
 * so they stay fixed between frames.
 */
using System;

namespace DinoSaver
{
    // World drift + scenes + quilt.
    internal class Choreo
    {
        public const float CAM_D = 3f;
        public const int KINDS = 10;
        const float TRANS = 4.5f;   // seconds of overlap between scenes
        /// <summary>
        /// Period of Beat in seconds; every scene's pulses repeat on this bar.
        /// </summary>
        public const float BAR = 2.4f;
        /// <summary>
        /// Shared rate for Bob and the lanes' roll, so head bobs and sways keep one tempo.
        /// </summary>
        public const float GAIT = 3.2f;
        const float TAU = 6.2831855f;
        /// <summary>
        /// Per-kind factor exposed only through KindSize, indexed by the kind numbers 0–9 stored in
        /// Kind.
        /// </summary>
        static readonly float[] KSIZE = { 1.35f, 1.45f, 1.15f, 1.2f, 1.05f, 0.62f, 1f, 0.55f, 0.62f, 1f };
        /// <summary>
        /// Chance of each kind for PickKind; the ten entries add up to 1.00. For example, a hash of
        /// 0.25 passes the running sums 0.12 and 0.22 and lands in kind 2, whose sum is 0.33.
        /// </summary>
        static readonly float[] KWEIGHT =
            { 0.12f, 0.10f, 0.11f, 0.10f, 0.13f, 0.09f, 0.06f, 0.10f, 0.09f, 0.10f };

        /// <summary>
        /// Two pose buffers: a receives the current scene and, after blending, the final frame that
        /// Evaluate hands out; b holds the incoming scene only during a cross-fade. Ensure grows
        /// both together with Kind.
        /// </summary>
        Pose[] a = new Pose[0], b = new Pose[0];
        /// <summary>
        /// Kind per slot, filled once from Hash(i, 1) when the arrays grow, so slot i keeps the
        /// same kind in every scene.
        /// </summary>
        public int[] Kind = new int[0];
        /// <summary>
        /// Width over height, read afresh by each scene to size its rows, spans and grid.
        /// </summary>
        public float Aspect;
        readonly float dens;
        readonly float sceneLen;

        public Choreo(float aspect, Settings st)
        {
            // dens widens the spacing in lanes and grid and thins the spiral; sceneLen is each
            // scene's length including its closing cross-fade.
            Aspect = aspect; dens = st.DensityScale; sceneLen = st.SceneSeconds;
            // Prepares the shared outline before any quilt frame can call Loop.
            BuildCurves();
        }

        static float Hash(int i, int salt)
        {
            // Large multipliers scatter nearby (i, salt) pairs, and taking the fractional part
            // gives a value in [0, 1); the same pair always gives the same value, so traits do not
            // flicker.
            double s = Math.Sin(i * 12.9898 + salt * 78.233) * 43758.5453;
            return (float)(s - Math.Floor(s));
        }
        /// <summary>
        /// Clamped smoothstep: 0 below 0 and 1 above 1, with zero slope at both ends; for example,
        /// Smooth(0.5) = 0.5 and Smooth(0.25) ≈ 0.156.
        /// </summary>
        static float Smooth(float x)
        { x = Math.Max(0f, Math.Min(1f, x)); return x * x * (3f - 2f * x); }
        static float Sin(double x) { return (float)Math.Sin(x); }
        static float Cos(double x) { return (float)Math.Cos(x); }
        /// <summary>
        /// Floored modulo: the result lies in [0, m) even for negative x, so Mod(-1, 2.4) = 1.4,
        /// where plain % would give -1.
        /// </summary>
        static float Mod(float x, float m) { float r = x % m; return r < 0 ? r + m : r; }

        // ───────── dance beats ─────────
        // A dance move is a hit, not a sway: a kick-and-settle, then a softer echo
        // a little later in the bar.
        static float Env(float x)
        {
            // The attack reaches full strength within 0.07 s, then decays with a 0.3 s time
            // constant; for example, at x = 0.3 the ramp is 1 and the value is e^-1 ≈ 0.37.
            if (x < 0f) return 0f;
            return Smooth(x / 0.07f) * (float)Math.Exp(-x / 0.3f);
        }
        public static float Beat(float t)
        {
            // Callers pass t minus a distance-based delay, so each bar's hit and its echo 0.55 s
            // later spread outward as a ripple.
            float ph = Mod(t, BAR);
            return Env(ph) + 0.75f * Env(ph - 0.55f);
        }

        // ───────── species ─────────
        static int PickKind(float h)
        {
            float acc = 0f;
            // Cumulative walk through KWEIGHT; the fallback after the loop catches an h left over
            // when the float sum of the weights ends just under 1.
            for (int k = 0; k < KINDS; k++) { acc += KWEIGHT[k]; if (h < acc) return k; }
            return KINDS - 1;
        }
        /// <summary>
        /// The two tests overlap: kinds 0–3 bob and face their travel, kind 4 faces but does not
        /// bob, and kinds 5–9 do neither.
        /// </summary>
        static bool Walker(int k) { return k <= 3; }      // head bobs
        static bool Facing(int k) { return k <= 4; }      // body rotation scheme

        // Golden-ratio hue: any consecutive run of individuals spreads around the
        // whole wheel instead of clumping.
        public static float Hue(int i) { return i * 0.618f % 1f; }

        // head bob in 0..1, phase offset per individual
        static float Bob(int i, float t)
        { return 0.5f + 0.5f * Cos(2f * (GAIT * t + Hue(i) * 40f)); }

        void Ensure(int n)
        {
            // Returns early when the arrays are already large enough; otherwise capacity at least
            // doubles. For example, 130 lane slots stay enough for the spiral's 122, while the
            // quilt's 144 grows capacity to 260.
            if (a.Length >= n) return;
            int cap = Math.Max(n, a.Length * 2);
            Array.Resize(ref a, cap); Array.Resize(ref b, cap);
            int old = Kind.Length; Array.Resize(ref Kind, cap);
            // Only new slots get kinds, so existing individuals keep theirs.
            for (int i = old; i < cap; i++) Kind[i] = PickKind(Hash(i, 1));
            // Rewritten on every growth, so slots 0 and 1 are kinds 0 and 6 in every scene,
            // including the pair the spiral places by hand.
            Kind[0] = 0; if (cap > 1) Kind[1] = 6;   // the first two slots have fixed kinds
        }

        // Timeline position for a given time, with cross-fade amount
        public void Timeline(double t, out int scene, out float local, out float blend)
        {
            // Scenes cycle 0, 1, 2, each lasting sceneLen seconds; local is the time into the
            // current scene, and blend rises from 0 to 1 over its last TRANS seconds. For example,
            // with sceneLen 30, t = 88 gives scene 2, local 28 and blend ≈ Smooth(0.56) ≈ 0.58.
            double q = t / sceneLen;
            scene = ((int)Math.Floor(q)) % 3;
            local = (float)(t - Math.Floor(q) * sceneLen);
            blend = local > sceneLen - TRANS ? Smooth((local - (sceneLen - TRANS)) / TRANS) : 0f;
        }
        public float[] Palette(double t)
        {
            int s; float l, w;
            Timeline(t, out s, out l, out w);
            float[][] P = {
                new float[]{0.20f, 0.85f, 0.25f, 1.0f, 0.55f, 0.08f, 0.010f, 0.030f, 0.018f}, // lanes: green
                new float[]{1.00f, 0.36f, 0.05f, 1.0f, 0.80f, 0.20f, 0.040f, 0.012f, 0.008f}, // spiral: comet
                new float[]{0.05f, 0.75f, 0.60f, 0.8f, 1.00f, 0.20f, 0.008f, 0.030f, 0.030f}, // quilt: teal
            };
            // The nine channels move linearly from this scene's row toward the next one's by the
            // cross-fade weight, so colours change in step with the animals; scene 2 wraps to row
            // 0.
            var p = P[s]; var q = P[(s + 1) % 3]; var r = new float[9];
            for (int i = 0; i < 9; i++) r[i] = p[i] + (q[i] - p[i]) * w;
            return r;
        }

        // Brachiosaur outline as x,y pairs, used by the quilt's flying loop.
        static void BuildCurves()
        {
            // brachioShape is static, so every instance shares one outline built by the first
            // constructor.
            if (brachioShape != null) return;
            brachioShape = new Curve(new float[] {
                -1.55f, -0.36f, -1.2f, -0.2f, -0.9f, -0.05f, -0.45f, 0.12f, 0f, 0.18f,
                 0.35f, 0.15f, 0.55f, 0.26f, 0.72f, 0.58f, 0.86f, 0.94f, 0.95f, 1.08f,
                 1.12f, 1.12f, 1.27f, 1.03f, 1.26f, 0.96f, 1.06f, 0.96f, 0.98f, 0.84f,
                 0.88f, 0.5f, 0.78f, 0.2f, 0.72f, 0f, 0.7f, -0.3f, 0.7f, -0.9f,
                 0.5f, -0.9f, 0.5f, -0.36f, 0.2f, -0.38f, -0.2f, -0.4f, -0.3f, -0.42f,
                -0.3f, -0.9f, -0.55f, -0.9f, -0.6f, -0.36f, -0.9f, -0.33f, -1.25f, -0.38f,
            }, 0.78f, -0.08f);
        }
        static Curve brachioShape;
        const float CYC = 19f;       // one lift-off→land cycle of the quilt

        // Distance from a point to a segment; h is the position along it (0..1).
        static float Seg(float px, float py, float ax, float ay, float bx, float by, out float h)
        {
            float dx = bx - ax, dy = by - ay;
            // h is the clamped projection of p onto the segment, so the nearest point is an
            // endpoint when p lies beyond it; for example, a = (0,0), b = (1,0), p = (2,1) gives h
            // = 1 and distance 1.
            h = Math.Max(0f, Math.Min(1f, ((px - ax) * dx + (py - ay) * dy) / (dx * dx + dy * dy)));
            float ex = px - ax - dx * h, ey = py - ay - dy * h;
            return (float)Math.Sqrt(ex * ex + ey * ey);
        }

        // Footprint on the floor: 1 inside, 2 on the rim, 0 outside.
        static int FootCell(V3 p)
        {
            // The point is scaled down by 1.3, turned by -0.12 rad and shifted, so the footprint
            // covers more of the grid and sits slightly rotated.
            float x = p.X / 1.3f, y = p.Y / 1.3f;
            float c = Cos(-0.12), s = Sin(-0.12);
            float fx = x * c - y * s;
            float fy = x * s + y * c + 0.12f;
            float ex = fx / 0.26f, ey = (fy + 0.38f) / 0.28f;
            // Distance-like value that is negative inside the elliptical heel, scaled so it
            // compares with the toe distances below.
            float d = (float)Math.Sqrt(ex * ex + ey * ey) - 1f;   // heel pad
            d *= 0.27f;
            float[] ang = { 1.5708f, 1.5708f + 0.95f, 1.5708f - 0.95f };
            float[] len = { 0.7f, 0.66f, 0.66f };
            for (int j = 0; j < 3; j++)
            {
                float h;
                // Each toe is a tapered capsule from (0, -0.22), 0.66–0.7 long, pointing straight
                // along y or 0.95 rad to either side; taking the minimum joins heel and toes into
                // one shape.
                float toe = Seg(fx, fy, 0f, -0.22f, len[j] * Cos(ang[j]), -0.22f + len[j] * Sin(ang[j]), out h);
                d = Math.Min(d, toe - (0.15f - 0.06f * h));   // toes taper towards the tip
            }
            d *= 1.3f;
            // After the final scale, a negative value means inside, and 0 to 0.12 marks the band
            // around the edge that counts as the rim.
            if (d < 0f) return 1;
            if (d < 0.12f) return 2;
            return 0;
        }

        // (1) LANES — rows of animals crossing the screen, alternate rows in
        // opposite directions, with a slow surge every 18 s.
        int SceneLanes(bool toB, float t)
        {
            float asp = Aspect;
            float laneGap = 0.27f * dens;
            float spacing = 0.36f * dens;
            // Counts follow the screen: with dens 1 and aspect 16:9, lanes = ceil(2.3/0.27) + 1 =
            // 10, span ≈ 4.46 and per = 13, giving 130 animals. The span reaches 0.45 past ±aspect
            // on each side, where the wrap happens.
            int lanes = (int)Math.Ceiling(2.3f / laneGap) + 1;
            float span = 2f * asp + 0.9f;
            int per = (int)Math.Ceiling(span / spacing);
            int total = lanes * per;
            Ensure(total);
            Pose[] P = toB ? b : a;
            // Slowly drifting centre from which the beat ripples spread.
            V3 lens = new V3(0.65f * asp * Sin(0.08 * t + 1), 0.45f * Sin(0.11 * t), 0f);
            float osc = TAU / 18f;     // one surge every 18 s
            // Warped clock whose rate is 1 + 1.4·surge, so travel runs between 1× and 2.4× speed,
            // peaking 9 s into each 18 s surge.
            float tt = t + 0.7f * (t - Sin(osc * t) / osc);
            float surge = 0.5f - 0.5f * Cos(osc * t);
            for (int lane = 0; lane < lanes; lane++)
            {
                float y0 = -1.15f + lane * laneGap;
                float dir = lane % 2 == 0 ? 1f : -1f;
                // Even lanes move toward +x and odd lanes toward -x, each at its own hashed speed.
                float speed = (0.09f + 0.04f * Hash(lane, 3)) * dir;
                float step = span / per;
                float z0 = 0.12f * Sin(lane * 2.1) - 0.04f;
                for (int j = 0; j < per; j++)
                {
                    int ix = lane * per + j;
                    int k = Kind[ix];
                    // Mod wraps each animal across the span, and centring gives x in [-span/2,
                    // span/2); the hashed offset keeps lanes out of step.
                    float x = Mod(j * step + tt * speed + Hash(lane, 5) * span, span) - span / 2f;
                    float ph = x * 1.6f + lane * 1.3f + t * 0.1f;
                    float y = y0 + 0.05f * Sin(ph) + 0.02f * Sin(x * 3.7 - lane);
                    float slope = 0.08f * Cos(ph);
                    // Kind 4 floats higher with a slow drift, walkers bob on the gait, and the
                    // others sway slightly.
                    float bob = k == 4 ? 0.1f + 0.05f * Sin(t * 0.7 + ix)
                              : Walker(k) ? 0.012f * Bob(ix, t) : 0.015f * Sin(t * 1.1 + ix * 0.9);
                    V3 p = new V3(x, y + bob, z0);
                    // The beat is delayed half a second per unit of distance from lens, so pulses
                    // ripple outward across the rows.
                    float bt = Beat(t - (p - lens).Len * 0.5f);
                    p += new V3(0f, Walker(k) ? 0.025f * bt : 0f, 0.08f * bt + 0.03f * Sin(t * 0.4 + ix) + 0.05f * surge);
                    Q R;
                    if (Facing(k))
                    {
                        // Facing kinds in -x lanes get a half turn about y so they face their
                        // travel; the slope term tilts them along the wavy lane, 2.5× as much for
                        // kind 4.
                        Q back = dir < 0f ? Q.Axis(new V3(0, 1, 0), (float)Math.PI) : Q.Id;
                        float yaw = 0.25f * Sin(t * 0.21 + ix);
                        float roll = k == 4 ? 0.3f * Sin(ph) * dir : 0.04f * Sin(GAIT * t + Hue(ix) * 40f);
                        R = Q.Axis(new V3(0, 0, 1), (float)Math.Atan(slope) * 0.6f * dir * (k == 4 ? 2.5f : 1f))
                          * Q.Axis(new V3(1, 0, 0), roll) * back * Q.Axis(new V3(0, 1, 0), yaw * dir);
                    }
                    else
                    {
                        // Other kinds turn only partly toward the lane direction and nod with the
                        // beat.
                        R = Q.Axis(new V3(0, 1, 0), dir * 0.3f + 0.15f * Sin(t * 0.3 + ix * 0.7))
                          * Q.Axis(new V3(1, 0, 0), -0.08f * bt);
                    }
                    P[ix].P = p;
                    P[ix].R = R;
                    // The hashed factor 0.92–1.08 varies individuals, and the beat adds up to 5 %.
                    P[ix].S = 0.105f / dens * (1f + 0.05f * bt) * (0.92f + 0.16f * Hash(ix, 9));
                    P[ix].Glow = 0.9f * bt + 0.4f * surge;
                    // Finish reads Calm to damp the shared spin.
                    P[ix].Calm = Facing(k) ? 0.75f : 0.4f;
                }
            }
            return total;
        }

        // (2) SPIRAL — five logarithmic arms; s runs 0..1 from r0 out to rmax.
        static V3 SpiralAt(float s, float k, float K, float t, float r0, float rmax)
        {
            // Geometric in s: r0 at s = 0 and rmax at s = 1, so equal steps in s cover more ground
            // further out.
            float r = r0 * (float)Math.Exp(s * Math.Log(rmax / r0));
            // Arms are spaced a K-th of a turn apart, wind 1.5 turns along their length and rotate
            // slowly with t.
            float th = k * TAU / K + s * 1.5f * TAU + 0.05f * t;
            // Vertical extent is squashed to 0.78, and z bulges to a peak mid-arm.
            return new V3(r * Cos(th), 0.78f * r * Sin(th), 0.14f * Sin(Math.PI * s) - 0.10f);
        }
        int SceneSpiral(bool toB, float t)
        {
            float asp = Aspect;
            V3 lens = new V3(0.12f * asp * Sin(0.07 * t), 0.06f * Sin(0.11 * t + 1), 0f);
            float b0 = 0.30f;     // inner empty space
            // Passed as the outer radius, with b0 as the inner one; for example, aspect 16:9 gives
            // r0 ≈ 2.39.
            float r0 = (float)Math.Sqrt(asp * asp + 1) + 0.35f;  // clear the corners
            // At least one animal per kind on each arm; with dens 1, per = 24 and K = 122, with
            // the first two slots reserved.
            int per = Math.Max(KINDS, (int)Math.Round(24f / dens));
            int K = 2 + 5 * per;
            Ensure(K);
            Pose[] P = toB ? b : a;
            float beat = Beat(t);
            // Slots 0 and 1 sit beside the lens instead of on an arm and get full Calm.
            P[0].P = lens + new V3(-0.22f, -0.20f, 0.30f + 0.01f * Bob(0, t));
            P[0].R = Q.Axis(new V3(0, 1, 0), -0.4f + 0.18f * Sin(t * 0.3)) * Q.Axis(new V3(0, 0, 1), 0.06f * Sin(t * 0.5));
            P[0].S = 0.40f * (1f + 0.02f * beat);
            P[0].Glow = beat; P[0].Calm = 1f;
            P[1].P = lens + new V3(0.58f, -0.10f, -0.55f);
            P[1].R = Q.Axis(new V3(0, 1, 0), 0.3f + 0.1f * Sin(t * 0.15)) * Q.Axis(new V3(1, 0, 0), 0.15f);
            P[1].S = 0.44f * (1f + 0.02f * beat);
            P[1].Glow = 0.6f + beat; P[1].Calm = 1f;

            for (int k = 0; k < 5; k++)
            {
                for (int i = 0; i < per; i++)
                {
                    int ix = 2 + k * per + i;
                    // Each animal creeps outward at 0.016 per second, so a full trip takes 62.5 s
                    // before wrapping; the hash staggers the arms.
                    float s = Mod(i / (float)per + t * 0.016f + Hash(k, 7) / per, 1f);
                    V3 p = SpiralAt(s, k, 5, t, b0, r0);
                    // Finite-difference direction of travel, used for facing.
                    V3 ds = SpiralAt(s + 0.003f, k, 5, t, b0, r0) - p;
                    float rad = new V3(p.X, p.Y, 0).Len;
                    // Delayed a quarter second per unit of radius, giving an outward ripple.
                    float bt = Beat(t - 0.25f * rad);
                    // fade is 0 at both ends of an arm, rising over the first 8 % and falling over
                    // the last 12 %, so the wrap from s = 1 back to 0 happens while the S factor
                    // is zero.
                    float fade = Smooth(s / 0.08f) * (1f - Smooth((s - 0.88f) / 0.12f));
                    float bob = Walker(Kind[ix]) ? 0.010f * Bob(ix, t) : 0.015f * Sin(t * 0.9 + ix);
                    P[ix].P = lens + p + new V3(0, bob, 0.07f * bt);
                    if (Facing(Kind[ix]))
                    {
                        // Heads tilt: the eyes point where the animals go, not where their point on the
                        // arm travels.
                        float kw = Kind[ix] == 4 ? 0.8f : 0.45f;
                        // Using |X| measures pitch as if travel were toward +x; the sign is
                        // flipped for -x travel, which also gets the half turn.
                        float pitch = (float)Math.Atan2(ds.Y, Math.Abs(ds.X));
                        pitch = Math.Max(-kw, Math.Min(kw, pitch));   // cap: never nose up to the sky
                        P[ix].R = Q.Axis(new V3(0, 0, 1), (ds.X < 0) ? -pitch : pitch)
                                * Q.Axis(new V3(0, 1, 0), ds.X < 0 ? (float)Math.PI : 0)
                                * Q.Axis(new V3(0, 1, 0), 0.20f * Sin(t * 0.25 + ix) * (ds.X < 0 ? -1 : 1));
                    }
                    else
                    {
                        P[ix].R = Q.Axis(new V3(0, 0, 1), 0.2f * Sin(t * 0.25 + ix))
                                * Q.Axis(new V3(0, 1, 0), 0.3f * Sin(t * 0.4 + ix * 1.3));
                    }
                    P[ix].S = 0.105f / dens * fade * (0.55f + 0.75f * s)
                              * (1f + 0.05f * bt) * (0.92f + 0.16f * Hash(ix, 9));
                    // Animals near the centre (s below 0.2) get extra glow that fades as they move
                    // out.
                    P[ix].Glow = bt + 0.4f * (1f - Smooth(s / 0.2f));
                    P[ix].Calm = Facing(Kind[ix]) ? 0.8f : 0.5f;
                }
            }
            return K;
        }

        // Rotate v by the unit quaternion q.
        public static V3 Rot(Q q, V3 v)
        {
            V3 s = new V3(q.X, q.Y, q.Z);
            V3 u = V3.Cross(s, v) * 2f;
            // Vector form v + w·(2 s×v) + s×(2 s×v), which rotates correctly only when q has unit
            // length.
            return v + u * q.W + V3.Cross(s, u);
        }

        // Closed loop the quilt animals fly along; morph blends it into the brachiosaur outline.
        static V3 Loop(float th, float morph, float t)
        {
            // The ring is a wobbling ellipse 1.55 by 0.62 whose z rises and falls twice per lap;
            // every wobble term drifts with t.
            float s = Sin(th), c = Cos(th);
            V3 ring = new V3(1.55f * c,
                0.62f * s * (1f + 0.2f * Sin(2f * th + t * 0.6)) + 0.1f * Sin(3f * th - t * 0.8),
                0.42f * Sin(2f * th) + 0.15f * Cos(3f * th + t * 0.5));
            // The outline is sampled by the fraction of a lap and lerped against the ring by
            // morph; at morph 1 the point lies on the outline with a small z ripple.
            V3 e = brachioShape.At(th / TAU);
            V3 shape = new V3(e.X, e.Y, 0.12f * Sin(3f * th));
            V3 p = V3.Lerp(ring, shape, morph);
            // The two tumble rotations shrink to 30 % as morph reaches 1, while a small z-axis
            // sway grows in.
            return Rot(Q.Axis(new V3(0.3f, 1f, 0.1f), 0.3f * Sin(t * 0.17) * (1f - 0.7f * morph))
                     * Q.Axis(new V3(1, 0, 0), 0.2f * Sin(t * 0.13 + 1) * (1f - 0.7f * morph))
                     * Q.Axis(new V3(0, 0, 1), 0.06f * Sin(t * 0.15) * morph), p);
        }

        // loop → brachiosaur morph: 0 until 8 s, eases to 1 by 10.5 s
        static float Morph(float c)
        {
            // For example, c = 9.25 gives Smooth(0.5) = 0.5.
            if (c < 8f) return 0f;
            else if (c < 10.5f) return Smooth((c - 8f) / 2.5f);  // join
            else return 1f;
        }

        // Camera swoop while the quilt is airborne.
        public float SwoopAmount(float lt)
        {
            // Matches the quilt's lift windows: 0 until 2.5 s, easing to 1 by 5.5 s, holding until
            // 13.5 s and back to 0 by 16.5 s; for example, lt = 23 gives c = 4 and 0.5.
            float c = Mod(lt, CYC);
            if (c < 2.5f) return 0f;
            if (c < 5.5f) return Smooth((c - 2.5f) / 3f);
            if (c < 13.5f) return 1f;
            if (c < 16.5f) return 1f - Smooth((c - 13.5f) / 3f);
            return 0f;
        }

        // (3) QUILT — a grid of seats over a footprint on the floor; on each
        // 19 s cycle the animals lift off into a flying loop that morphs into a
        // brachiosaur, then settle back onto their seats.
        int SceneQuilt(bool toB, float t, float lt)
        {
            Pose seat = default(Pose), flight = default(Pose);
            float asp = Aspect;
            float depth = 1f;             // half-depth of the floor (model units)
            float w = 0.235f * dens;                // half-pitch between seats
            // Grid sized to the screen: with dens 1 and aspect 16:9, nx = ceil(3.56/0.235) = 16
            // and ny = 9, giving 144 seats.
            int nx = (int)Math.Ceiling(2f * asp / w), ny = (int)Math.Ceiling(2f * depth / w);
            int total = nx * ny;
            Ensure(total);
            Pose[] P = toB ? b : a;

            // Slots are taken in threes, and each triple shares one point on the loop, so 144
            // slots give 48 points.
            int N360 = (total + 2) / 3;
            float time = Mod(lt, CYC);
            float m = Morph(time);
            float diag = (float)Math.Sqrt(asp * asp + depth * depth);
            for (int i = 0; i < total; i++)
            {
                int sx = i % nx, sy = i / nx;
                V3 home = new V3((sx - (nx - 1) * 0.5f) * w, (sy - (ny - 1) * 0.5f) * w, 0f);
                // rr runs from 0 at the centre to about 1 at the corners, and delays lift-off for
                // outer seats by up to 1.4 s.
                float rr = home.Len / diag;
                int fc = FootCell(home);
                bool stage = fc == 1;
                // About 13 % of seats outside the footprint are picked for spotlights.
                bool share = fc == 0 && Hash(i, 61) > 0.87f;
                float bt = Beat(t - home.Len * 0.6f);
                // travelling wave across the floor
                float ux = (home.X + asp) / (2f * asp);
                float ph = Sin(ux * 6.0 - t * 1.0 + home.Y * 1.7);
                float hills = Cos(ux * 6.0 - t * 1.0 + home.Y * 1.7);
                // spotlights: a few seats off the footprint briefly stand out
                float spot = share
                    ? (float)Math.Pow(0.5 + 0.5 * Math.Sin(t * 1.6 + Hash(i, 12) * 40f), 4) : 0f;
                int fk = Kind[i];
                // Footprint seats sink 0.10 and rim seats 0.04, so the shape shows as a recess,
                // while the wave and the beat raise every seat.
                seat.P = home + new V3(0, 0.020f * ph, (stage ? -0.10f : fc == 2 ? -0.04f : 0f) + 0.08f * ph + 0.060f * bt);
                seat.R = Q.Axis(new V3(0, 1, 0), -0.3f * hills + (Facing(fk) ? 0.35f : 0f))
                       * Q.Axis(new V3(1, 0, 0), 0.1f * Sin(t * 0.5 + i));
                seat.S = 0.105f / dens * (stage ? 1.04f + 0.08f * bt : 0.92f + 0.12f * spot);
                seat.Glow = stage ? 0.45f + 0.50f * bt : 0.15f + 0.9f * spot;
                seat.A = 0f;
                // Tint packs a category and a strength as 2·index + 0.85, with footprint 1, rim 2,
                // plain 3 and spotlit 4, so a rim seat gets 4.85; TintScale later fades only the
                // 0.85.
                float tintIndex = fc == 1 ? 1 : fc == 2 ? 2 : share ? 4 : 3; seat.Tint = 2 * tintIndex + 0.85f;
                // go picks one of three strands, and u spreads the triples evenly round the lap,
                // advancing 0.16 rad per second.
                int go = i % 3; float u = (float)((i / 3) / (float)N360 * 2f * Math.PI + t * 0.16f);
                V3 q = Loop(u, m, t);
                // Tangent from a small step along u, then two perpendicular axes built with the z
                // axis, giving a frame for the corkscrew offset.
                V3 tg = (Loop(u + 0.01f, m, t) - q).Norm;
                V3 bi = V3.Cross(tg, new V3(0, 0, 1)).Norm;
                V3 no = V3.Cross(tg, bi);
                V3 yoff = q;
                if (go < 2)
                {
                    // Strands 0 and 1 circle the centre line half a turn apart, with radius
                    // shrinking from 0.18 to 0.03 as the morph completes; strand 2 stays on the
                    // line.
                    float a0 = u * 6f + t * 0.8f + go * 3.14159f;    // corkscrew
                    yoff = yoff + (bi * Cos(a0) + no * Sin(a0)) * (0.18f - 0.15f * m);
                }
                flight.P = new V3(yoff.X * 1.05f, yoff.Y, yoff.Z - 0.15f);
                if (Facing(fk))
                {
                    const float wob = 2f;             // sway frequency along the loop
                    const float tilt = 0.25f;         // breathing pitch
                    const float cap = 0.6f;           // max inclination
                    // Pitch is clamped to ±0.6 rad and mirrored for -x travel, as in the spiral.
                    float pitch = Math.Max(-cap, Math.Min(cap, (float)Math.Atan2(tg.Y, Math.Abs(tg.X))));
                    flight.R = Q.Axis(new V3(0, 0, 1), tg.X < 0 ? -pitch : pitch)
                              * Q.Axis(new V3(0, 1, 0), tg.X < 0 ? (float)Math.PI : 0)
                              * Q.Axis(new V3(1, 0, 0), tilt * Sin(u * wob + t * 0.4));
                }
                else
                {
                    flight.R = Q.Axis(new V3(0, 0, 1), -0.20f * (float)Math.Atan2(tg.Y, tg.X) * (1f - m))
                             * Q.Axis(new V3(0, 1, 0), 0.40f * Sin(u * 2.0 + t * 0.4))
                             * Q.Axis(new V3(1, 0, 0), 0.15f * Sin(t * 0.5 + i));
                }
                // Corkscrew strands use 0.12 against 0.105, and the whole value drops 28 % at full
                // morph.
                flight.S = (go < 2 ? 0.12f : 0.105f) * (1f - 0.28f * m) / dens;
                flight.Glow = 0.35f + 0.65f * (float)Math.Pow(0.5 + 0.5 * Math.Sin(u * 4.0 - t * 1.6 + go), 4);
                flight.A = 0f; flight.Tint = 0f;
                // lift is 0 before 2.5 s, then each seat rises over 1.6 s after a delay of 1.4·rr,
                // and from 13.5 s it falls over 1.7 s after a hashed delay of up to 1.3 s, so
                // every seat is down by 16.5 s. For example, rr = 0.5 at time 4.5 gives
                // Smooth(0.81) ≈ 0.91.
                float lift = time < 2.5f ? 0f : time < 13.5f ? Smooth((time - 2.5f - 1.4f * rr) / 1.6f) : 1f - Smooth((time - 13.5f - 1.3f * Hash(i, 13)) / 1.7f);
                // An extra z arc of up to 0.6 peaks mid-transition and is zero at both ends.
                P[i].P = V3.Lerp(seat.P, flight.P, lift) + new V3(0f, 0f, 0.6f * Sin(Math.PI * lift));
                P[i].R = Q.Slerp(seat.R, flight.R, lift);
                P[i].S = seat.S + (flight.S - seat.S) * lift;
                P[i].Glow = seat.Glow + (flight.Glow - seat.Glow) * lift; P[i].Calm = 0.5f;
                // The seat's tint strength fades as the animal lifts, and at full lift only the
                // index remains.
                P[i].Tint = TintScale(seat.Tint, 1f - lift);
            }
            return total;
        }

        /// <summary>
        /// Splits w into an index k0 = floor(w/2) and a strength w − 2k0, then scales only the
        /// strength by k clamped to 0..1; for example, w = 6.85 and k = 0.5 give 6.425. Any w below
        /// 2 returns 0.
        /// </summary>
        public static float TintScale(float w, float k)
        {
            // w = 2·index + strength; the strength part is scaled by k
            float k0 = (float)Math.Floor(w / 2f);
            return k0 <= 0 ? 0f : k0 * 2f + (w - k0 * 2f) * Math.Max(0f, Math.Min(1f, k));
        }

        // Evaluates one scene into pose set a or b.
        int Scene(int id, bool toB, float t, float lt)
        {
            Pose[] P = toB ? b : a;
            // Of the three scenes only the quilt writes Tint, so the buffer is cleared first;
            // otherwise lanes and spiral would keep tints from an earlier quilt frame.
            for (int i = 0; i < P.Length; i++) P[i].Tint = 0f;
            if (id == 0) return SceneLanes(toB, t);
            if (id == 1) return SceneSpiral(toB, t);
            return SceneQuilt(toB, t, lt);
        }

        public int Evaluate(double time, out Pose[] outp, out float swoop)
        {
            Timeline(time, out int scene, out float local, out float blend);
            float now = (float)time;
            int nxt = (scene + 1) % 3;
            // The quilt's clock runs without a jump: incoming, it counts 0..TRANS during the fade,
            // and outgoing it starts at TRANS. For example, locB reaches 4.5 at the end of the
            // fade, and the next frame's locA is 0 + 4.5.
            float locA = scene == 2 ? local + TRANS : 0f;
            float locB = nxt == 2 ? Math.Max(0f, local - (sceneLen - TRANS)) : 0f;
            int na = Scene(scene, false, now, locA);
            // Swoop fades out with blend as the quilt leaves, and is 0 in the other scenes.
            swoop = scene == 2 ? SwoopAmount(locA) * (1f - blend) : 0f;
            // With no cross-fade, only a is finished and returned, and b is left as it was.
            if (blend <= 0f) { Finish(na, now); outp = a; return na; }
            int nb = Scene(nxt, true, now, locB);

            int n = Math.Max(na, nb); Ensure(n);
            for (int i = 0; i < n; i++)
            {
                // A slot used by only one scene borrows the other scene's pose but with S 0, so
                // the animal grows in or shrinks away in place.
                Pose pa = i < na ? a[i] : b[i];
                Pose pb = i < nb ? b[i] : a[i];
                float sa = i < na ? pa.S : 0f, sb = i < nb ? pb.S : 0f;
                // Per-slot stagger: hash h delays the start to blend 0.35·h, and the move
                // completes over the next 0.65 of blend; for example, h = 1 moves between blend
                // 0.35 and 1.
                float t = Smooth((blend - 0.35f * Hash(i, 17)) / 0.65f);
                float hop = Sin(Math.PI * t);   // staggered scene hop
                // hop is sin(πt), zero at both ends, so each animal jumps in y and z between its
                // two poses and glows brighter mid-jump.
                a[i].P = V3.Lerp(pa.P, pb.P, t) + new V3(0, 0.18f * hop * hop, 0.5f * hop);
                a[i].R = Q.Slerp(pa.R, pb.R, t);
                a[i].S = sa + (sb - sa) * t;
                a[i].Glow = pa.Glow + (pb.Glow - pa.Glow) * t + 0.6f * hop * hop;
                a[i].Calm = pa.Calm + (pb.Calm - pa.Calm) * t;
                float wa = i < na ? pa.Tint : 0f, wb = i < nb ? pb.Tint : 0f;
                // The outgoing tint strength fades over the first half of t, and the incoming one
                // fades in over the second half.
                a[i].Tint = t < 0.5f ? TintScale(wa, 1 - 2 * t) : TintScale(wb, 2 * t - 1);
            }
            Finish(n, now);
            // Returns buffer a itself, which the next call overwrites.
            outp = a;
            return n;
        }

        // ───────── attitude shared by every scene ─────────
        // Everyone sways a little, and now and then (in 30 % of their 9–17 s
        // periods) makes a whole turn.
        static Q Spin(int i, float t)
        {
            // Small sways about three axes, each at a per-individual rate drawn from Hash.
            Q R = Q.Axis(new V3(0, 1, 0), 0.30f * Sin(t * (0.4 + 0.3 * Hash(i, 21)) + i))
                * Q.Axis(new V3(1, 0, 0), 0.10f * Sin(t * (0.36 + 0.26 * Hash(i, 22)) + 2 * i))
                * Q.Axis(new V3(0, 0, 1), 0.06f * Sin(t * (0.31 + 0.26 * Hash(i, 31)) + 3 * i));
            // Time is cut into periods of 9–17 s per individual; key mixes the period index with
            // the slot so each period draws its own hashes, and dur is the turn's length as a
            // fraction of the period.
            float per = 9f + 8f * Hash(i, 26);              // keyframe period
            float q = t / per + Hash(i, 27) * 7f;
            int k0 = (int)Math.Floor(q); float k1 = q - k0;
            int key = k0 * 7919 + i * 31;
            float dur = (3f + 1.5f * Hash(key, 28)) / per;  // 3–4.5 s
            // The turn plays at the start of the period; for example, per = 10 and dur = 0.35 fill
            // the first 3.5 s.
            if (Hash(key, 29) < 0.30f && k1 < dur)
            {
                float s = 0.5f - 0.5f * Cos(Math.PI * k1 / dur);   // cosine ease in-out
                R = R * Q.Axis(new V3(0, 1, 0), s * TAU * (Hash(key, 34) < 0.5f ? -1 : 1));  // ~1 whole turn
            }
            return R;
        }
        static float Roar(int i, float t)
        {
            // Each individual roars once per 5.5–9 s period for 1.9 s, rising over 0.25 s and
            // falling over the last 0.5 s, with a fast ±12 % tremble.
            float per = 5.5f + 3.5f * Hash(i, 46);
            float u = Mod(t + Hash(i, 47) * per, per);
            if (u > 1.9f) return 0f;
            return Smooth(u / 0.25f) * Smooth((1.9f - u) / 0.5f) * (0.88f + 0.12f * Sin(u * 40.0));
        }

        // Applied after the cross-fade: drift, per-kind turns and the animation channel A.
        void Finish(int n, float t)
        {
            for (int i = 0; i < n; i++)
            {
                int k = Kind[i];
                Q spin = Spin(i, t);
                // Calm is the weight pulling the shared spin toward Q.Id: at least 0.3 for every
                // animal, 0.65 for facing kinds and 0.6 for kinds 6 and 9.
                float calm = Math.Max(a[i].Calm, 0.3f);
                if (Facing(k)) calm = Math.Max(calm, 0.65f);             // forward-facing kinds look where they go
                else if (k == 6 || k == 9) calm = Math.Max(calm, 0.6f);
                spin = Q.Slerp(spin, Q.Id, calm);
                // Spin is applied after the scene's own rotation.
                a[i].R = a[i].R * spin;

                // In each 6 s cycle, kind 5 flaps for 1.6 s at 11 rad/s, eased in over 0.2 s and
                // out over 0.5 s; the magnitude is stored in A for the chain below.
                if (k == 5) // pterosaur flap
                { float u = Mod(t + Hash(i, 55) * 6f, 6f);
                  float s = u < 1.6f ? Sin(u * 11.0) * Smooth(u / 0.2f) * Smooth((1.6f - u) / 0.5f) : 0f;
                  a[i].R = a[i].R * Q.Axis(new V3(0, 0, 1), 0.22f * s); a[i].A = Math.Abs(s); }
                else if (k == 7) a[i].R = a[i].R * Q.Axis(new V3(0, 1, 0), t * 0.25f + Hash(i, 56) * 6.28f); // slow turn
                else if (k == 8) a[i].R = a[i].R * Q.Axis(new V3(0, 0, 1), -t * 0.3f + Hash(i, 58) * 6.28f); // slow roll

                // Every slot's A is rewritten here: kind 5 keeps the flap value set above, kinds
                // 6, 7 and 8 get 0, and the rest get a per-kind signal.
                a[i].A = k == 0 ? Roar(i, t)                              // T. rex roar
                       : k == 1 ? Sin(t * 0.7 + Hash(i, 61) * 6.28)       // raptor agitation
                       : k == 2 ? Sin(t * 1.1 + Hash(i, 62) * 6.28)       // triceratops head
                       : k == 3 ? Sin(t * 0.9 + Hash(i, 63) * 6.28)       // velociraptor head bob
                       : k == 4 ? Sin(t * 3.6 + Hash(i, 64) * 6.28) * (0.6f + 0.4f * Sin(t * 0.3 + i))  // bird chirp
                       : k == 9 ? Sin(t * 0.8 + Hash(i, 65) * 6.28)      // jellyfish pulse
                       : k == 5 ? a[i].A : 0f;                           // wings on the pterosaur
            }
        }
        /// <summary>
        /// k must be in 0..9.
        /// </summary>
        public float KindSize(int k) { return KSIZE[k]; }
    }
}
