// Stand-in for the Unity engine (UnityEngine): the few math and lookup members the mod's mesh and texture work uses.
using System.Linq;

namespace UnityEngine
{
    public partial struct Vector2
    {
        public void Normalize() { this = normalized; }
    }

    public partial struct Vector4
    {
        public float sqrMagnitude => x * x + y * y + z * z + w * w;
        public float magnitude => (float)System.Math.Sqrt(sqrMagnitude);
        public static Vector4 operator +(Vector4 a, Vector4 b) => new Vector4(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
        public static Vector4 operator -(Vector4 a, Vector4 b) => new Vector4(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w);
        public static Vector4 operator *(Vector4 a, float d) => new Vector4(a.x * d, a.y * d, a.z * d, a.w * d);
    }

    public partial struct Matrix4x4
    {
        public Matrix4x4 transpose
        {
            get { var t = new Matrix4x4(); for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) t[r, c] = this[c, r]; return t; }
        }
        /// <summary>Laplace expansion along the first row.</summary>
        public float determinant
        {
            get
            {
                float d = 0;
                for (int c = 0; c < 4; c++) d += (c % 2 == 0 ? 1 : -1) * this[0, c] * Minor(0, c);
                return d;
            }
        }
        float Minor(int row, int col)
        {
            int[] rs = Enumerable.Range(0, 4).Where(r => r != row).ToArray(), cs = Enumerable.Range(0, 4).Where(c => c != col).ToArray();
            Matrix4x4 m = this;
            float M(int r, int c) => m[rs[r], cs[c]];
            return M(0, 0) * (M(1, 1) * M(2, 2) - M(1, 2) * M(2, 1)) - M(0, 1) * (M(1, 0) * M(2, 2) - M(1, 2) * M(2, 0)) + M(0, 2) * (M(1, 0) * M(2, 1) - M(1, 1) * M(2, 0));
        }
    }

    public partial class Component
    {
        public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);
    }

    public partial class GameObject
    {
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
    }
}
