// Stand-in for Unity's value types and small services (not Unity): vectors, colours, Mathf, Random,
// textures and sprites read from PNG data, the graphics device, the cursor and JsonUtility.
using System;
using System.Text.Json;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public float sqrMagnitude => x * x + y * y;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a - b).sqrMagnitude);
        public override string ToString() => FormattableString.Invariant($"({x:0.0}, {y:0.0}, {z:0.0})");
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public static Vector4 zero => default;
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public override string ToString() => FormattableString.Invariant($"RGBA({r:0.00}, {g:0.00}, {b:0.00}, {a:0.00})");
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Sqrt(float value) => (float)Math.Sqrt(value);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        /// <summary>
        /// Unity's Repeat also clamps the result into 0..length; this stub does not.
        /// </summary>
        public static float Repeat(float t, float length) => t - (float)Math.Floor(t / length) * length;
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();
        /// <summary>
        /// NextDouble never returns 1, while Unity's Random.value can.
        /// </summary>
        public static float value => (float)Source.NextDouble();
        public static int Range(int minInclusive, int maxExclusive) => Source.Next(minInclusive, maxExclusive);
    }

    public class Material : Object { }

    public class Texture2D : Object
    {
        public int width, height;
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>Takes the size from a PNG's header; data that is not a PNG is refused.</summary>
        public static bool LoadImage(this Texture2D texture, byte[] data)
        {
            // Only the width and height are read, big-endian from bytes 16 to 23, and no pixels
            // are decoded. Unity's LoadImage decodes PNG or JPG data into the texture.
            if (data == null || data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(Signature)) return false;
            texture.width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            texture.height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// The rect and pivot are ignored, unlike Unity, which cuts the sprite from that rect
        /// around that pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, name = texture.name };
    }

    public static class SystemInfo
    {
        /// <summary>
        /// A fixed value, where Unity reports the device actually in use.
        /// </summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.OpenGLCore;
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions Plain = new JsonSerializerOptions { IncludeFields = true };
        private static readonly JsonSerializerOptions Pretty = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };
        public static string ToJson(object value, bool prettyPrint = false) => JsonSerializer.Serialize(value, value.GetType(), prettyPrint ? Pretty : Plain);
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, Plain);
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, OpenGLCore }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>The plug-in names this namespace only; the stand-in world has one scene.</summary>
    public static class SceneManager { }
}
