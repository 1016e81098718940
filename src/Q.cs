using System;

namespace DinoSaver
{
    /// <summary>
    /// Unit quaternion: vector part X, Y, Z and scalar part W, as Choreo.Rot reads them.
    /// </summary>
    internal struct Q
    {
        public float X, Y, Z, W;

        public Q(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }

        public static readonly Q Id = new Q(0f, 0f, 0f, 1f);

        /// <summary>
        /// Turn by angle (radians) about axis; the axis need not be of unit length.
        /// </summary>
        public static Q Axis(V3 axis, float angle)
        {
            V3 n = axis.Norm * (float)Math.Sin(angle * 0.5f);
            return new Q(n.X, n.Y, n.Z, (float)Math.Cos(angle * 0.5f));
        }

        /// <summary>
        /// Hamilton product: rotating by a * b rotates by b first, then by a.
        /// </summary>
        public static Q operator *(Q a, Q b)
        {
            return new Q(a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
                         a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
                         a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
                         a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
        }

        /// <summary>
        /// Spherical interpolation from a (t = 0) to b (t = 1), taking the short way round.
        /// </summary>
        public static Q Slerp(Q a, Q b, float t)
        {
            float d = a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;
            float s = 1f;
            if (d < 0f) { d = -d; s = -1f; }
            float wa, wb;
            if (d > 0.9995f) { wa = 1f - t; wb = t; }   // nearly equal: a straight blend is exact enough
            else
            {
                double th = Math.Acos(d), sn = Math.Sin(th);
                wa = (float)(Math.Sin((1 - t) * th) / sn); wb = (float)(Math.Sin(t * th) / sn);
            }
            wb *= s;
            Q r = new Q(a.X * wa + b.X * wb, a.Y * wa + b.Y * wb, a.Z * wa + b.Z * wb, a.W * wa + b.W * wb);
            float l = (float)Math.Sqrt(r.X * r.X + r.Y * r.Y + r.Z * r.Z + r.W * r.W);
            return new Q(r.X / l, r.Y / l, r.Z / l, r.W / l);
        }
    }
}
