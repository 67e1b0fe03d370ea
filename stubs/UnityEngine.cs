// Stand-in for the Unity engine (UnityEngine assembly): maths, objects, components, transforms,
// the frame loop (EngineLoop, driven by the host), GUI recording, scenes and misc.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 right => new Vector3(1, 0, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public float sqrMagnitude => x * x + y * y + z * z;
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public void Normalize() => this = normalized;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float Angle(Vector3 from, Vector3 to)
        {
            double d = Math.Sqrt((double)from.sqrMagnitude * to.sqrMagnitude);
            return d < 1e-15 ? 0 : (float)(Math.Acos(Math.Max(-1, Math.Min(1, Dot(from, to) / d))) * Mathf.Rad2Deg);
        }
        public static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis) => Angle(from, to) * Mathf.Sign(Dot(axis, Cross(from, to)));
        internal static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        internal static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public override bool Equals(object o) => o is Vector3 v && x == v.x && y == v.y && z == v.z;
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float magnitude => (float)Math.Sqrt(x * x + y * y);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        // Unity's order: Z first, then X, then Y.
        public static Quaternion Euler(float x, float y, float z) => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        public Vector3 eulerAngles
        {
            get
            {
                Quaternion q = normalized;
                double qx = q.x, qy = q.y, qz = q.z, qw = q.w, sx = -2 * (qy * qz - qw * qx), ex, ey, ez;
                if (Math.Abs(sx) < 0.99999)
                {
                    ex = Math.Asin(sx);
                    ey = Math.Atan2(2 * (qx * qz + qw * qy), 1 - 2 * (qx * qx + qy * qy));
                    ez = Math.Atan2(2 * (qx * qy + qw * qz), 1 - 2 * (qx * qx + qz * qz));
                }
                else
                {
                    ex = Math.PI / 2 * Math.Sign(sx);
                    ey = Math.Atan2(-2 * (qx * qz - qw * qy), 1 - 2 * (qy * qy + qz * qz));
                    ez = 0;
                }
                return new Vector3(Wrap(ex), Wrap(ey), Wrap(ez));
            }
        }
        static float Wrap(double rad)
        {
            float d = (float)(rad * 180 / Math.PI % 360);
            if (d <= 0) d += 360;
            return d >= 360 ? 0 : d;
        }
        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            Vector3 z = forward.normalized;
            // A zero forward gives identity silently here; Unity also logs that the look rotation
            // viewing vector is zero.
            if (z.sqrMagnitude == 0) return identity;
            Vector3 x = Vector3.Cross(up, z).normalized;
            if (x.sqrMagnitude == 0) x = Vector3.Cross(Math.Abs(z.x) < 0.9f ? Vector3.right : Vector3.forward, z).normalized;
            Vector3 y = Vector3.Cross(z, x);
            return FromBasis(x, y, z);
        }
        // Rotation whose matrix has the columns x, y, z (orthonormal).
        internal static Quaternion FromBasis(Vector3 x, Vector3 y, Vector3 z)
        {
            float t = x.x + y.y + z.z, s;
            if (t > 0) { s = (float)Math.Sqrt(t + 1) * 2; return new Quaternion((y.z - z.y) / s, (z.x - x.z) / s, (x.y - y.x) / s, s / 4); }
            if (x.x > y.y && x.x > z.z) { s = (float)Math.Sqrt(1 + x.x - y.y - z.z) * 2; return new Quaternion(s / 4, (y.x + x.y) / s, (z.x + x.z) / s, (y.z - z.y) / s); }
            if (y.y > z.z) { s = (float)Math.Sqrt(1 + y.y - x.x - z.z) * 2; return new Quaternion((y.x + x.y) / s, s / 4, (z.y + y.z) / s, (z.x - x.z) / s); }
            s = (float)Math.Sqrt(1 + z.z - x.x - y.y) * 2; return new Quaternion((z.x + x.z) / s, (z.y + y.z) / s, s / 4, (x.y - y.x) / s);
        }
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            Vector3 n = axis.normalized;
            if (n.sqrMagnitude == 0) return identity;
            double h = angle * Math.PI / 360, s = Math.Sin(h);
            return new Quaternion((float)(n.x * s), (float)(n.y * s), (float)(n.z * s), (float)Math.Cos(h));
        }
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            float d = Dot(a, b);
            if (d < 0) { d = -d; b = new Quaternion(-b.x, -b.y, -b.z, -b.w); }
            float ka = 1 - t, kb = t;
            if (d < 0.9995f)
            {
                double th = Math.Acos(d), s = Math.Sin(th);
                ka = (float)(Math.Sin((1 - t) * th) / s); kb = (float)(Math.Sin(t * th) / s);
            }
            return new Quaternion(a.x * ka + b.x * kb, a.y * ka + b.y * kb, a.z * ka + b.z * kb, a.w * ka + b.w * kb).normalized;
        }
        public static Quaternion Inverse(Quaternion q)
        {
            float n = Dot(q, q);
            return n == 0 ? q : new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }
        public static float Angle(Quaternion a, Quaternion b)
        {
            float d = Math.Min(Math.Abs(Dot(a, b)), 1);
            return d > 1 - 1e-6f ? 0 : (float)(Math.Acos(d) * 2 * Mathf.Rad2Deg);
        }
        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        public Quaternion normalized
        {
            get { float m = (float)Math.Sqrt(Dot(this, this)); return m < 1e-5f ? identity : new Quaternion(x / m, y / m, z / m, w / m); }
        }
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new Vector3(q.x, q.y, q.z), t = 2 * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }
    }

    public struct Matrix4x4
    {
        public float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Vector3 x = q * new Vector3(s.x, 0, 0), y = q * new Vector3(0, s.y, 0), z = q * new Vector3(0, 0, s.z);
            return new Matrix4x4 { m00 = x.x, m10 = x.y, m20 = x.z, m01 = y.x, m11 = y.y, m21 = y.z, m02 = z.x, m12 = z.y, m22 = z.z, m03 = pos.x, m13 = pos.y, m23 = pos.z, m33 = 1 };
        }
        float[] A() => new[] { m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33 };
        static Matrix4x4 M(float[] a) => new Matrix4x4 { m00 = a[0], m01 = a[1], m02 = a[2], m03 = a[3], m10 = a[4], m11 = a[5], m12 = a[6], m13 = a[7], m20 = a[8], m21 = a[9], m22 = a[10], m23 = a[11], m30 = a[12], m31 = a[13], m32 = a[14], m33 = a[15] };
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            float[] p = a.A(), q = b.A(), r = new float[16];
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) for (int k = 0; k < 4; k++) r[i * 4 + j] += p[i * 4 + k] * q[k * 4 + j];
            return M(r);
        }
        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(m00 * p.x + m01 * p.y + m02 * p.z + m03, m10 * p.x + m11 * p.y + m12 * p.z + m13, m20 * p.x + m21 * p.y + m22 * p.z + m23);
        public Vector3 MultiplyVector(Vector3 v) => new Vector3(m00 * v.x + m01 * v.y + m02 * v.z, m10 * v.x + m11 * v.y + m12 * v.z, m20 * v.x + m21 * v.y + m22 * v.z);
        // Gauss-Jordan with partial pivoting; a singular matrix gives the zero matrix.
        public Matrix4x4 inverse
        {
            get
            {
                float[] s = A();
                double[] a = new double[16], r = new double[16];
                for (int i = 0; i < 16; i++) { a[i] = s[i]; r[i] = i % 5 == 0 ? 1 : 0; }
                for (int c = 0; c < 4; c++)
                {
                    int p = c;
                    for (int i = c + 1; i < 4; i++) if (Math.Abs(a[i * 4 + c]) > Math.Abs(a[p * 4 + c])) p = i;
                    if (Math.Abs(a[p * 4 + c]) < 1e-12) return new Matrix4x4();
                    for (int j = 0; j < 4; j++)
                    {
                        double t = a[c * 4 + j]; a[c * 4 + j] = a[p * 4 + j]; a[p * 4 + j] = t;
                        t = r[c * 4 + j]; r[c * 4 + j] = r[p * 4 + j]; r[p * 4 + j] = t;
                    }
                    double d = a[c * 4 + c];
                    for (int j = 0; j < 4; j++) { a[c * 4 + j] /= d; r[c * 4 + j] /= d; }
                    for (int i = 0; i < 4; i++)
                    {
                        if (i == c) continue;
                        double f = a[i * 4 + c];
                        for (int j = 0; j < 4; j++) { a[i * 4 + j] -= f * a[c * 4 + j]; r[i * 4 + j] -= f * r[c * 4 + j]; }
                    }
                }
                float[] o = new float[16];
                for (int i = 0; i < 16; i++) o[i] = (float)r[i];
                return M(o);
            }
        }
    }

    public struct Bounds
    {
        public Vector3 center;
        Vector3 ext;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; ext = size * 0.5f; }
        public Vector3 size => ext * 2;
        public Vector3 extents => ext;
        public Vector3 min => center - ext;
        public Vector3 max => center + ext;
        public void Encapsulate(Vector3 p)
        {
            Vector3 a = Vector3.Min(min, p), b = Vector3.Max(max, p);
            center = (a + b) * 0.5f; ext = (b - a) * 0.5f;
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI, Rad2Deg = 180f / PI, Infinity = float.PositiveInfinity;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0, 1);
        public static float Abs(float v) => Math.Abs(v);
        public static float Sign(float v) => v >= 0 ? 1 : -1;
        public static float Sin(float v) => (float)Math.Sin(v);
        public static float Cos(float v) => (float)Math.Cos(v);
        public static int CeilToInt(float v) => (int)Math.Ceiling(v);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, DontUnloadUnusedAsset = 32, HideAndDontSave = 61 }
    public enum Space { World, Self }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        static int nextId;
        // Every live Object (for Resources.FindObjectsOfTypeAll); removed when destroyed.
        internal static readonly HashSet<Object> live = new HashSet<Object>();
        internal int id;
        internal bool destroyed, dying;
        internal string objName = "";

        public Object() => Revive();
        internal void Revive() { id = ++nextId; destroyed = dying = false; live.Add(this); }

        public string name { get => GetName(); set => SetName(value); }
        public HideFlags hideFlags;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public static bool operator ==(Object a, Object b)
        {
            bool an = (object)a == null || a.destroyed, bn = (object)b == null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
        internal virtual string GetName() => objName;
        internal virtual void SetName(string value) => objName = value;

        internal virtual void Kill() { dying = destroyed = true; live.Remove(this); }
        internal virtual Object CloneObject() { var c = (Object)MemberwiseClone(); c.Revive(); return c; }

        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            // Outside EngineLoop.Frame the object is destroyed at once; Unity always delays
            // destruction until after the current update loop.
            if (EngineLoop.inFrame) EngineLoop.doomed.Add(obj); else DestroyNow(obj);
        }
        internal static void DestroyNow(Object obj)
        {
            if (obj == null || obj.dying) return;
            // Destroying a Transform is silently ignored here, whereas Unity logs an error that
            // this is not permitted.
            if (obj is GameObject g) { g.KillTree(); g.tr.Attach(null); }
            else if (obj is Component c) { if (c is Transform) return; c.Kill(); c.go.comps.Remove(c); }
            else obj.Kill();
        }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject g = target as GameObject ?? (target as Component)?.go;
            // A child or its component marks its root to be kept here; Unity warns for objects
            // that are not roots, and it moves kept objects into a separate scene.
            if (g != null) g.tr.root.go.keep = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Copy(original, parent, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Copy(original, null, true, position, rotation);

        static Object Copy(Object original, Transform parent, bool posed, Vector3 position, Quaternion rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.go;
            if (src == null) return original.CloneObject();
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(src, map);
            copy.objName = src.objName + " (Clone)";
            foreach (var k in map.Values) if (!(k is Transform) && k is Component) Remap(k, map);
            Transform t = copy.tr;
            if (parent != null) t.SetParent(parent, false);
            else { t.lp = posed ? position : src.tr.position; t.lr = posed ? rotation : src.tr.rotation; }
            GameObject.Wake(copy);
            return map[original];
        }
        static GameObject CopyTree(GameObject s, Dictionary<Object, Object> map)
        {
            var g = new GameObject(s.objName) { layer = s.layer, hideFlags = s.hideFlags, active = s.active };
            map[s] = g; map[s.tr] = g.tr;
            g.tr.lp = s.tr.lp; g.tr.lr = s.tr.lr; g.tr.ls = s.tr.ls;
            foreach (var c in s.comps)
            {
                if (c is Transform) continue;
                // MemberwiseClone copies every field, private and non-serialized ones included;
                // Unity's Instantiate copies only serialized fields.
                var k = (Component)c.MemberwiseClone();
                k.Revive(); k.go = g; g.comps.Add(k); map[c] = k;
                if (k is MonoBehaviour mb) { mb.awoke = false; EngineLoop.behaviours.Add(mb); }
            }
            foreach (var ch in s.tr.kids) { var cg = CopyTree(ch.go, map); cg.tr.par = g.tr; g.tr.kids.Add(cg.tr); }
            return g;
        }
        // Points the copy's fields that refer into the copied hierarchy at the copies; lists and arrays are copied.
        static void Remap(Object k, Dictionary<Object, Object> map)
        {
            Func<object, object> to = v => v is Object o && map.TryGetValue(o, out var n) ? n : v;
            for (Type t = k.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(k);
                    if (v is Array a)
                    {
                        var b = (Array)a.Clone();
                        for (int i = 0; i < b.Length; i++) b.SetValue(to(b.GetValue(i)), i);
                        f.SetValue(k, b);
                    }
                    else if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
                    {
                        var n = (IList)Activator.CreateInstance(v.GetType());
                        foreach (var e in l) n.Add(to(e));
                        f.SetValue(k, n);
                    }
                    else if (v is Object) f.SetValue(k, to(v));
                }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> comps = new List<Component>();
        internal Transform tr;
        internal bool active = true, keep;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            objName = name;
            tr = new Transform { go = this };
            comps.Add(tr);
        }
        public Transform transform => tr;
        public int layer;
        public bool activeInHierarchy
        {
            get { for (Transform t = tr; t != null; t = t.par) if (!t.go.active) return false; return true; }
        }
        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            Wake(this);
        }
        // Awake on every not yet awake behaviour of g and its children, if g is active in hierarchy.
        internal static void Wake(GameObject g)
        {
            if (g.destroyed || !g.activeInHierarchy) return;
            foreach (var c in g.comps.ToArray()) if (c is MonoBehaviour mb && !mb.awoke && !mb.dying) mb.DoAwake();
            foreach (var ch in g.tr.kids.ToArray()) Wake(ch.go);
        }
        internal void KillTree()
        {
            if (dying) return;
            dying = true;
            foreach (var c in comps.ToArray()) c.Kill();
            foreach (var ch in tr.kids.ToArray()) ch.go.KillTree();
            Kill();
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            comps.Add(c);
            if (c is MonoBehaviour mb) { EngineLoop.behaviours.Add(mb); if (activeInHierarchy) mb.DoAwake(); }
            return c;
        }
        public T GetComponent<T>() { foreach (var c in comps) if (c is T t) return t; return default; }
        public Component GetComponent(Type type) => comps.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, list, includeInactive);
            return list.ToArray();
        }
        static void Collect<T>(GameObject g, List<T> list, bool inactive)
        {
            if (!inactive && !g.activeInHierarchy) return;
            foreach (var c in g.comps) if (c is T t) list.Add(t);
            foreach (var ch in g.tr.kids) Collect(ch.go, list, inactive);
        }
        public T GetComponentInParent<T>()
        {
            // Inactive parents are searched too here; Unity's GetComponentInParent skips inactive
            // objects unless includeInactive is passed.
            for (Transform t = tr; t != null; t = t.par) { T c = t.go.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        internal override string GetName() => go == null ? objName : go.objName;
        internal override void SetName(string value) => go.objName = value;
        public GameObject gameObject => go;
        public Transform transform => go.tr;
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoke;
        /// <summary>
        /// Start, OnEnable and OnDisable are not in this list, so this stub never calls them,
        /// unlike Unity.
        /// </summary>
        static readonly string[] messages = { "Awake", "Update", "LateUpdate", "OnGUI", "OnDestroy" };
        static readonly Dictionary<Type, MethodInfo[]> cache = new Dictionary<Type, MethodInfo[]>();

        internal void DoAwake() { awoke = true; Send(0); }
        internal override void Kill()
        {
            if (dying) return;
            dying = true;
            if (awoke) Send(4);
            base.Kill();
        }
        // Calls a message by reflection; like Unity, an exception is logged and the loop goes on.
        internal void Send(int message)
        {
            Type type = GetType();
            if (!cache.TryGetValue(type, out var found))
            {
                found = new MethodInfo[messages.Length];
                for (int i = 0; i < messages.Length; i++)
                    for (Type t = type; t != typeof(MonoBehaviour) && found[i] == null; t = t.BaseType)
                        found[i] = t.GetMethod(messages[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                cache[type] = found;
            }
            try { found[message]?.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }
    }

    public class Animator : Behaviour { }

    public class Transform : Component, IEnumerable
    {
        internal Transform par;
        internal readonly List<Transform> kids = new List<Transform>();
        internal Vector3 lp, ls = Vector3.one;
        internal Quaternion lr = Quaternion.identity;
        internal Transform() { }

        internal void Attach(Transform p)
        {
            par?.kids.Remove(this);
            par = p;
            p?.kids.Add(this);
        }
        public Transform parent => par;
        public void SetParent(Transform p, bool worldPositionStays)
        {
            for (Transform t = p; t != null; t = t.par) if (t == this) throw new InvalidOperationException("A transform cannot be parented under itself.");
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            Attach(p);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                ls = new Vector3(ws.x / ps.x, ws.y / ps.y, ws.z / ps.z);
            }
            GameObject.Wake(go);
        }
        public Vector3 position
        {
            get => par == null ? lp : par.localToWorldMatrix.MultiplyPoint3x4(lp);
            set => lp = par == null ? value : par.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => par == null ? lr : par.rotation * lr;
            set => lr = par == null ? value : Quaternion.Inverse(par.rotation) * value;
        }
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value; }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Vector3 lossyScale => par == null ? ls : Vector3.Scale(par.lossyScale, ls);
        public Vector3 forward => rotation * Vector3.forward;
        public Transform root { get { Transform t = this; while (t.par != null) t = t.par; return t; } }
        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            if (relativeTo == Space.Self) lr = lr * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }
        public Matrix4x4 localToWorldMatrix
        {
            get { Matrix4x4 m = Matrix4x4.TRS(lp, lr, ls); return par == null ? m : par.localToWorldMatrix * m; }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public IEnumerator GetEnumerator() => kids.ToArray().GetEnumerator();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// No Awake or OnEnable is sent here; Unity's CreateInstance calls both on the new
        /// ScriptableObject.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.OfType<T>().OrderBy(o => o.id).ToArray();
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Out.WriteLine(message);
        public static void LogWarning(object message) => Console.Out.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.Out.WriteLine("[Error] " + message);
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 in this stub; Unity reports the real screen or window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public class GUIStyle
    {
        public int fontSize;
        public TextAnchor alignment;
        public bool wordWrap;
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; alignment = other.alignment; wordWrap = other.wordWrap;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }
    }

    public class GUISkin
    {
        public GUIStyle box = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        // The stand-in's own record of what the last frame's OnGUI pass drew (for the host to print).
        public static readonly List<KeyValuePair<Rect, string>> Drawn = new List<KeyValuePair<Rect, string>>();
        /// <summary>
        /// The style is ignored and nothing is rendered; Unity draws the box with the style's look.
        /// </summary>
        public static void Box(Rect position, string text, GUIStyle style) => Drawn.Add(new KeyValuePair<Rect, string>(position, text));
    }

    /// <summary>The host's frame step (not Unity API).</summary>
    public static class EngineLoop
    {
        internal static bool inFrame;
        internal static readonly List<Object> doomed = new List<Object>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        public static event Action EarlyUpdate;

        public static void Frame(float deltaTime)
        {
            Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime; Time.unscaledTime += deltaTime; Time.frameCount++;
            inFrame = true;
            try
            {
                behaviours.RemoveAll(b => b.destroyed);
                foreach (var b in behaviours.ToArray()) if (!b.awoke && !b.dying && b.go.activeInHierarchy) b.DoAwake();
                try { EarlyUpdate?.Invoke(); } catch (Exception e) { Debug.LogError(e); }
                Run(1); Run(2);
                GUI.Drawn.Clear();
                // OnGUI runs once per frame here; Unity calls it several times per frame, once per
                // GUI event such as layout and repaint.
                Run(3);
            }
            finally
            {
                inFrame = false;
                while (doomed.Count > 0) { var d = doomed.ToArray(); doomed.Clear(); foreach (var o in d) Object.DestroyNow(o); }
            }
        }
        static void Run(int message)
        {
            foreach (var b in behaviours.ToArray()) if (!b.dying && b.enabled && b.awoke && b.go.activeInHierarchy) b.Send(message);
        }

        public static void Reset()
        {
            inFrame = false; doomed.Clear();
            foreach (var g in Object.live.OfType<GameObject>().Where(g => g.tr.par == null).OrderBy(g => g.id).ToList()) Object.DestroyNow(g);
            foreach (var o in Object.live) o.dying = o.destroyed = true;
            Object.live.Clear(); behaviours.Clear(); GUI.Drawn.Clear();
            // Time keeps running, as it never goes backwards within a Unity process.
            Time.deltaTime = Time.unscaledDeltaTime = 0;
            SceneManager.active = new Scene { name = "Menu", handle = 1 };
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public int handle { get; internal set; }
    }

    public static class SceneManager
    {
        static int lastHandle = 1;
        internal static Scene active = new Scene { name = "Menu", handle = 1 };
        public static Scene GetActiveScene() => active;
        public static void LoadScene(string sceneName)
        {
            // Old roots are destroyed at once, so OnDestroy runs before this returns; Unity
            // finishes LoadScene in the next frame and loads the scene's own objects, which this
            // stub does not.
            foreach (var g in Object.live.OfType<GameObject>().Where(g => g.tr.par == null && !g.keep).OrderBy(g => g.id).ToList()) Object.DestroyNow(g);
            active = new Scene { name = sceneName, handle = ++lastHandle };
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
