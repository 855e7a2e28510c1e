// Stand-in for the Unity engine's maths (UnityEngine.Rect), written from the scripts' calls.
// Public fields x, y, width, height so XmlSerializer round-trips it (derived properties are not written).
using System;
using System.Globalization;
using System.Xml.Serialization;

namespace UnityEngine
{
    public struct Rect : IEquatable<Rect>
    {
        /// <summary>
        /// Unity keeps these four values as private serialized fields behind the x, y, width and
        /// height properties. Here they are public fields, so they can be passed by ref, which
        /// Unity's properties do not allow.
        /// </summary>
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y) { }

        public static Rect zero => new Rect(0f, 0f, 0f, 0f);

        // Setting a min edge keeps the opposite edge where it was.
        [XmlIgnore] public float xMin { get => x; set { float r = x + width; x = value; width = r - value; } }
        [XmlIgnore] public float yMin { get => y; set { float t = y + height; y = value; height = t - value; } }
        [XmlIgnore] public float xMax { get => x + width; set => width = value - x; }
        [XmlIgnore] public float yMax { get => y + height; set => height = value - y; }

        [XmlIgnore] public Vector2 position { get => new Vector2(x, y); set { x = value.x; y = value.y; } }
        [XmlIgnore] public Vector2 size { get => new Vector2(width, height); set { width = value.x; height = value.y; } }
        [XmlIgnore] public Vector2 center { get => new Vector2(x + width / 2f, y + height / 2f); set { x = value.x - width / 2f; y = value.y - height / 2f; } }
        [XmlIgnore] public Vector2 min { get => new Vector2(xMin, yMin); set { xMin = value.x; yMin = value.y; } }
        [XmlIgnore] public Vector2 max { get => new Vector2(xMax, yMax); set { xMax = value.x; yMax = value.y; } }

        public void Set(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        // Min edges included, max edges excluded.
        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
        public bool Contains(Vector3 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;


        public static bool operator ==(Rect a, Rect b) => a.x == b.x && a.y == b.y && a.width == b.width && a.height == b.height;
        public static bool operator !=(Rect a, Rect b) => !(a == b);
        public bool Equals(Rect o) => x.Equals(o.x) && y.Equals(o.y) && width.Equals(o.width) && height.Equals(o.height);
        public override bool Equals(object o) => o is Rect r && Equals(r);
        public override int GetHashCode() => x.GetHashCode() ^ (width.GetHashCode() << 2) ^ (y.GetHashCode() >> 2) ^ (height.GetHashCode() >> 1);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", x, y, width, height);
    }
}
