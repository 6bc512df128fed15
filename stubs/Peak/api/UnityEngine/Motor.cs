// Stand-in for UnityEngine (Unity's engine API): time, screen, IMGUI, textures, physics and the small components.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public static class Application
    {
        public static string version => "1.0";
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 here whatever the window, while Unity reports the current screen
        /// or window size in pixels.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Resources
    {
        /// <summary>
        /// Looks only through GameObject.Escena and its components, while Unity's version also
        /// returns loaded assets, such as prefabs kept out of the scene.
        /// </summary>
        public static Object[] FindObjectsOfTypeAll(Type type) =>
            GameObject.Escena.SelectMany(g => g.componentes.Cast<Object>().Concat(new[] { g })).Where(type.IsInstanceOfType).ToArray();
    }

    public class Material : Object { }
    public class Animator : Behaviour { }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Picks the first enabled camera on an active object with no tag check, while Unity
        /// returns the first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => Resources.FindObjectsOfTypeAll(typeof(Camera)).Cast<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.activeInHierarchy);
    }

    public enum ForceMode { VelocityChange }

    public class Rigidbody : Component
    {
        internal Vector3 velocidad;
        public void AddForce(Vector3 force, ForceMode mode) => velocidad = velocidad + force;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
    }

    public static class Physics
    {
        // El suelo del stand-in es el plano y = 0.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            float t = direction.y < 0f ? origin.y / -direction.y : -1f;
            if (origin.y < 0f || t < 0f || t > maxDistance) return false;
            hitInfo.point = origin + direction * t;
            return true;
        }
    }

    // ------------------------------------------------------------ IMGUI

    public enum EventType { Repaint }
    public enum TextAnchor { MiddleCenter }
    public enum FontStyle { Bold }

    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; internal set; }
    }

    public class GUIStyle
    {
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public int fontSize { get; set; }
        internal GUIStyle() { }
        public GUIStyle(GUIStyle other) { alignment = other.alignment; fontStyle = other.fontStyle; fontSize = other.fontSize; }
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public static class GUI
    {
        // Lo que se ha dibujado en este cuadro.
        internal static readonly List<string> Dibujado = new List<string>();
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();
        /// <summary>
        /// Draws nothing here, unlike Unity.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void Label(Rect position, string text, GUIStyle style) => Dibujado.Add(text);
    }

    // ------------------------------------------------------------ Texturas

    public enum TextureFormat { RGBA32 }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { sRGB }

    public class Texture : Object
    {
        internal Color32[] pixeles;
        public int width { get; private set; }
        public int height { get; private set; }
        internal Texture(int w, int h) { width = w; height = h; pixeles = new Color32[w * h]; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height) { }
        public static Texture2D whiteTexture { get; } = Blanca();

        static Texture2D Blanca()
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            for (int i = 0; i < t.pixeles.Length; i++) t.pixeles[i] = new Color32(255, 255, 255, 255);
            return t;
        }

        // Copia la zona de la RenderTexture activa (el origen esta abajo a la izquierda).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    pixeles[(destY + y) * width + destX + x] = rt.pixeles[((int)source.y + y) * rt.width + (int)source.x + x];
        }

        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        RenderTexture(int w, int h) : base(w, h) { }
        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture(width, height);
        public static void ReleaseTemporary(RenderTexture temp) => temp.destruido = true;
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; internal set; }
        public Rect textureRect { get; internal set; }
    }

    public static class Graphics
    {
        /// <summary>
        /// Copies the raw pixel array cut to the shorter length with no scaling, while Unity's Blit
        /// stretches the source to fill the destination.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) => Array.Copy(source.pixeles, dest.pixeles, Math.Min(source.pixeles.Length, dest.pixeles.Length));
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            using (var bmp = new System.Drawing.Bitmap(tex.width, tex.height))
            using (var ms = new MemoryStream())
            {
                for (int y = 0; y < tex.height; y++)
                    for (int x = 0; x < tex.width; x++)
                    {
                        Color32 c = tex.pixeles[y * tex.width + x];
                        bmp.SetPixel(x, tex.height - 1 - y, System.Drawing.Color.FromArgb(c.a, c.r, c.g, c.b));
                    }
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                return ms.ToArray();
            }
        }
    }
}
