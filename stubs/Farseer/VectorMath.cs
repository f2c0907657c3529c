// Part of the stand-in for Farseer Physics 2.x (FarseerGames.FarseerPhysics.Mathematics): the plane
// geometry its replacement needs. Own code.
using Microsoft.Xna.Framework;

namespace FarseerGames.FarseerPhysics.Mathematics
{
    internal static class VectorMath
    {
        // Rotates counter-clockwise by angle radians.
        public static Vector2 Rotate(Vector2 v, float angle)
        {
            float c = (float)System.Math.Cos(angle), s = (float)System.Math.Sin(angle);
            return new Vector2(c * v.X - s * v.Y, s * v.X + c * v.Y);
        }

        public static float Cross(Vector2 a, Vector2 b) { return a.X * b.Y - a.Y * b.X; }

        // The velocity of arm r turning at w.
        public static Vector2 Cross(float w, Vector2 r) { return new Vector2(-w * r.Y, w * r.X); }

        // Even-odd test, so concave outlines work.
        public static bool Inside(Vector2 p, Vector2[] polygon)
        {
            bool inside = false;
            for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
            {
                Vector2 a = polygon[i], b = polygon[j];
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < a.X + (p.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y))
                    inside = !inside;
            }
            return inside;
        }

        // The point of the closed outline nearest to p.
        public static Vector2 Nearest(Vector2 p, Vector2[] polygon)
        {
            Vector2 best = polygon[0];
            float bestDistance = float.MaxValue;
            for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
            {
                Vector2 edge = polygon[i] - polygon[j];
                float t = MathHelper.Clamp(Vector2.Dot(p - polygon[j], edge) / System.Math.Max(edge.LengthSquared(), 1e-12f), 0f, 1f);
                Vector2 q = polygon[j] + edge * t;
                float distance = Vector2.DistanceSquared(p, q);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = q;
                }
            }
            return best;
        }
    }
}
