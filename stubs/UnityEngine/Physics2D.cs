// Stand-in for Unity's 2D physics queries: OverlapPoint and Linecast over the active, enabled box and
// circle colliders (size times localScale; rotation and parent scale are not modelled).
using System.Linq;

namespace UnityEngine {
    public abstract class Collider2D : Behaviour {
        internal abstract bool Contains(Vector2 p);
        // The fraction of the way from a to b where the segment first touches the collider, or -1.
        internal abstract float Hit(Vector2 a, Vector2 b);
    }

    public class BoxCollider2D : Collider2D {
        public Vector2 size = new Vector2(1, 1);

        Rect Box {
            get {
                Vector3 s = transform.localScale, p = transform.position;
                float w = size.x * Mathf.Abs(s.x), h = size.y * Mathf.Abs(s.y);
                return new Rect(p.x - w / 2, p.y - h / 2, w, h);
            }
        }

        internal override bool Contains(Vector2 p) {
            Rect r = Box;
            return p.x >= r.xMin && p.x <= r.xMax && p.y >= r.yMin && p.y <= r.yMax;
        }

        internal override float Hit(Vector2 a, Vector2 b) {
            Rect r = Box;
            float enter = 0, exit = 1;
            return Slab(a.x, b.x - a.x, r.xMin, r.xMax, ref enter, ref exit) && Slab(a.y, b.y - a.y, r.yMin, r.yMax, ref enter, ref exit) ? enter : -1;
        }

        static bool Slab(float start, float d, float min, float max, ref float enter, ref float exit) {
            if (d == 0) return start >= min && start <= max;
            float t1 = (min - start) / d, t2 = (max - start) / d;
            if (t1 > t2) (t1, t2) = (t2, t1);
            enter = System.Math.Max(enter, t1);
            exit = System.Math.Min(exit, t2);
            return enter <= exit;
        }
    }

    public class CircleCollider2D : Collider2D {
        public float radius = 0.5f;

        /// <summary>
        /// Only the x scale counts here, whereas Unity scales a circle by the larger of the x and y
        /// scales.
        /// </summary>
        float Radius => radius * Mathf.Abs(transform.localScale.x);

        internal override bool Contains(Vector2 p) => ((Vector2)transform.position - p).sqrMagnitude <= Radius * Radius;

        internal override float Hit(Vector2 a, Vector2 b) {
            if (Contains(a)) return 0;
            Vector2 d = b - a, f = a - (Vector2)transform.position;
            float qa = d.sqrMagnitude, qb = 2 * (f.x * d.x + f.y * d.y), qc = f.sqrMagnitude - Radius * Radius, disc = qb * qb - 4 * qa * qc;
            if (qa == 0 || disc < 0) return -1;
            float t = (-qb - Mathf.Sqrt(disc)) / (2 * qa);
            return t >= 0 && t <= 1 ? t : -1;
        }
    }

    public struct RaycastHit2D {
        public Collider2D collider;
    }

    public static class Physics2D {
        static System.Collections.Generic.IEnumerable<Collider2D> Colliders(int layerMask) =>
            Host.Live<Collider2D>().Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0);

        public static Collider2D OverlapPoint(Vector2 point, int layerMask) => Colliders(layerMask).Where(c => c.Contains(point)).OrderBy(c => c.transform.position.z).FirstOrDefault();

        public static RaycastHit2D Linecast(Vector2 start, Vector2 end, int layerMask) => new RaycastHit2D {
            collider = Colliders(layerMask).Select(c => (c, t: c.Hit(start, end))).Where(h => h.t >= 0).OrderBy(h => h.t).Select(h => h.c).FirstOrDefault()
        };
    }
}
