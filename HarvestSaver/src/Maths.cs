using System;

namespace HarvestSaver
{
    /// <summary>
    /// A point or direction in the scene: x across, y up, z towards the viewer.
    /// </summary>
    internal struct V3
    {
        public float X, Y, Z;

        public V3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static V3 operator +(V3 a, V3 b) { return new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static V3 operator -(V3 a, V3 b) { return new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static V3 operator *(V3 a, float s) { return new V3(a.X * s, a.Y * s, a.Z * s); }
        public float Len { get { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); } }
        /// <summary>A zero vector stays zero rather than turning into NaNs.</summary>
        public V3 Norm { get { float l = Len; return l > 0 ? this * (1f / l) : this; } }
        public static V3 Cross(V3 a, V3 b)
        {
            return new V3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }
        public static V3 Lerp(V3 a, V3 b, float t) { return a + (b - a) * t; }
    }

    /// <summary>
    /// A unit quaternion turn. a * b turns by b first, then by a, as Choreo's chained Axis
    /// calls expect.
    /// </summary>
    internal struct Q
    {
        public float X, Y, Z, W;

        public Q(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        public static readonly Q Id = new Q(0, 0, 0, 1);
        /// <summary>The axis is normalised here, since FLIP_AXES holds non-unit ones.</summary>
        public static Q Axis(V3 axis, float angle)
        {
            V3 n = axis.Norm;
            float s = (float)Math.Sin(angle * 0.5);
            return new Q(n.X * s, n.Y * s, n.Z * s, (float)Math.Cos(angle * 0.5));
        }
        public static Q operator *(Q a, Q b)
        {
            return new Q(a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
                         a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
                         a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
                         a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
        }
        /// <summary>Takes the short way round: q and −q are the same turn, so b is flipped when
        /// it lies on the far side of a.</summary>
        public static Q Slerp(Q a, Q b, float t)
        {
            float d = a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;
            if (d < 0) { d = -d; b = new Q(-b.X, -b.Y, -b.Z, -b.W); }
            float wa = 1 - t, wb = t;
            if (d < 0.9995f)
            {
                double th = Math.Acos(d), s = Math.Sin(th);
                wa = (float)(Math.Sin((1 - t) * th) / s);
                wb = (float)(Math.Sin(t * th) / s);
            }
            Q q = new Q(a.X * wa + b.X * wb, a.Y * wa + b.Y * wb, a.Z * wa + b.Z * wb, a.W * wa + b.W * wb);
            float l = (float)Math.Sqrt(q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W);
            return new Q(q.X / l, q.Y / l, q.Z / l, q.W / l);
        }
        /// <summary>The shortest turn that points a figure's forward axis (+z, the one its roll
        /// spins about) along dir.</summary>
        public static Q Look(V3 dir)
        {
            V3 d = dir.Norm, f = new V3(0, 0, 1);
            float c = d.Z;
            if (c < -0.9999f) return new Q(1, 0, 0, 0);
            V3 x = V3.Cross(f, d);
            float l = (float)Math.Sqrt(x.X * x.X + x.Y * x.Y + x.Z * x.Z + (1 + c) * (1 + c));
            return new Q(x.X / l, x.Y / l, x.Z / l, (1 + c) / l);
        }
    }

    /// <summary>
    /// Where one figure is, how it is turned and sized, and how it glows. A is the amount its
    /// kind animates by (gobble or wave); Calm holds its own spin back.
    /// </summary>
    internal struct Pose
    {
        public V3 P;
        public Q R;
        public float S, Glow, Calm, A;
    }

    /// <summary>
    /// A closed outline from a polar radius r(θ): (sx·r·cos θ, sy·r·sin θ + oy). Sampled once
    /// into an arc-length table so that figures can be spaced evenly along it.
    /// </summary>
    internal class Curve
    {
        private const int N = 1024;
        private readonly Func<double, double> r;
        private readonly float sx, sy, oy;
        private readonly float[] dist = new float[N + 1];

        public Curve(Func<double, double> r, float sx, float sy, float oy)
        {
            this.r = r; this.sx = sx; this.sy = sy; this.oy = oy;
            V3 prev = Point(0);
            for (int i = 1; i <= N; i++)
            {
                V3 p = Point(2 * Math.PI * i / N);
                dist[i] = dist[i - 1] + (p - prev).Len;
                prev = p;
            }
        }
        /// <summary>The perimeter.</summary>
        public float Len { get { return dist[N]; } }
        private V3 Point(double th)
        {
            double rr = r(th);
            return new V3((float)(sx * rr * Math.Cos(th)), (float)(sy * rr * Math.Sin(th)) + oy, 0);
        }
        /// <summary>The point at fraction u of the arc length from θ = 0, and the θ there. u wraps,
        /// so it may be negative or past 1.</summary>
        public V3 At(float u, out float theta)
        {
            float s = (float)(u - Math.Floor(u)) * Len;
            int lo = 0, hi = N;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (dist[mid] <= s) lo = mid; else hi = mid;
            }
            float seg = dist[hi] - dist[lo];
            float f = seg > 0 ? (s - dist[lo]) / seg : 0;
            theta = (float)(2 * Math.PI * (lo + f) / N);
            return Point(theta);
        }
    }
}
