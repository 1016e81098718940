using System;

namespace DinoSaver
{
    /// <summary>
    /// Closed outline through x,y pairs, walked by arc length.
    /// </summary>
    internal class Curve
    {
        readonly V3[] pts;      // the points, the first repeated at the end to close the loop
        readonly float[] dist;  // arc length from the first point to each point

        public Curve(float[] xy, float scale, float dy)
        {
            int n = xy.Length / 2;
            pts = new V3[n + 1]; dist = new float[n + 1];
            for (int i = 0; i <= n; i++)
                pts[i] = new V3(xy[2 * (i % n)] * scale, xy[2 * (i % n) + 1] * scale + dy, 0f);
            for (int i = 1; i <= n; i++) dist[i] = dist[i - 1] + (pts[i] - pts[i - 1]).Len;
        }

        /// <summary>
        /// The point at fraction u of the way round; u wraps, so At(u + 1) == At(u).
        /// </summary>
        public V3 At(float u)
        {
            float d = (u - (float)Math.Floor(u)) * dist[dist.Length - 1];
            int i = 1;
            while (i < dist.Length - 1 && dist[i] < d) i++;
            return V3.Lerp(pts[i - 1], pts[i], (d - dist[i - 1]) / (dist[i] - dist[i - 1]));
        }
    }
}
