// Stand-in for Unity's UnityEngine rendering classes: Camera, Canvas, textures, sprites, Animator (the real ones ship with the Unity engine, which is not available here).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    #region Textures

    /// <summary>Base of images.</summary>
    public class Texture : Object
    {
        /// <summary>Pixels, row by row from the bottom.</summary>
        internal Color[] m_pixels;

        /// <summary>Width in pixels.</summary>
        public int width { get; protected set; }
        /// <summary>Height in pixels.</summary>
        public int height { get; protected set; }

        internal void Resize(int _w, int _h)
        {
            width = _w;
            height = _h;
            m_pixels = new Color[_w * _h];
        }

        /// <summary>A pixel (clamped to the edges).</summary>
        public Color GetPixel(int _x, int _y) => m_pixels[Math.Clamp(_y, 0, height - 1) * width + Math.Clamp(_x, 0, width - 1)];
    }

    /// <summary>An image held in memory.</summary>
    public class Texture2D : Texture
    {
        /// <summary>A blank image of a size.</summary>
        public Texture2D(int _width, int _height) { Resize(_width, _height); }

        /// <summary>Copies pixels from RenderTexture.active into this image at (x, y).</summary>
        public void ReadPixels(Rect _source, int _destX, int _destY)
        {
            RenderTexture src = RenderTexture.active;
            for (int y = 0; y < (int)_source.height && src != null; y++)
            {
                for (int x = 0; x < (int)_source.width; x++)
                {
                    int dx = _destX + x, dy = _destY + y;
                    if (dx < width && dy < height)
                    {
                        m_pixels[dy * width + dx] = src.GetPixel((int)_source.x + x, (int)_source.y + y);
                    }
                }
            }
        }

        /// <summary>Uploads changes (nothing to upload here).</summary>
        public void Apply() { }

        /// <summary>The stand-in's own image bytes (not PNG): width, height, then RGBA bytes; LoadImage reads them back.</summary>
        public byte[] EncodeToPNG()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(width);
            w.Write(height);
            foreach (Color c in m_pixels)
            {
                w.Write(new[] { c.r, c.g, c.b, c.a }.Select(_v => (byte)Math.Round(Math.Clamp(_v, 0, 1) * 255)).ToArray());
            }
            return ms.ToArray();
        }

        /// <summary>As EncodeToPNG (no JPEG here).</summary>
        public byte[] EncodeToJPG(int _quality) => EncodeToPNG();

        /// <summary>Loads bytes made by EncodeToPNG, resizing to them; false for anything else.</summary>
        public bool LoadImage(byte[] _data)
        {
            if (_data == null || _data.Length < 8)
            {
                return false;
            }
            int w = BitConverter.ToInt32(_data, 0), h = BitConverter.ToInt32(_data, 4);
            if (w <= 0 || h <= 0 || _data.Length != 8 + 4L * w * h)
            {
                return false;
            }
            Resize(w, h);
            for (int i = 0; i < m_pixels.Length; i++)
            {
                m_pixels[i] = new Color(_data[8 + i * 4] / 255f, _data[9 + i * 4] / 255f, _data[10 + i * 4] / 255f, _data[11 + i * 4] / 255f);
            }
            return true;
        }
    }

    /// <summary>An image a camera renders into.</summary>
    public class RenderTexture : Texture
    {
        /// <summary>The texture ReadPixels reads from.</summary>
        public static RenderTexture active { get; set; }

        /// <summary>Depth buffer bits.</summary>
        public int depth { get; }

        /// <summary>A render target of a size.</summary>
        public RenderTexture(int _width, int _height, int _depth)
        {
            Resize(Math.Max(1, _width), Math.Max(1, _height));
            depth = _depth;
        }
    }

    #endregion

    #region Components

    /// <summary>A camera; its picture is a placeholder: the background with a grey square in the middle whose size follows fieldOfView.</summary>
    public class Camera : Behaviour
    {
        /// <summary>Vertical field of view in degrees.</summary>
        public float fieldOfView { get; set; } = 60f;
        /// <summary>Where Render draws (null: the screen).</summary>
        public RenderTexture targetTexture { get; set; }
        /// <summary>Viewport in 0..1 screen units.</summary>
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        /// <summary>Drawing order.</summary>
        public float depth { get; set; }

        /// <summary>Draws the placeholder picture into targetTexture: the square spans a third of the width at 60 degrees, growing as the view narrows (at most 95%).</summary>
        public void Render()
        {
            RenderTexture t = targetTexture;
            if (t == null)
            {
                return;
            }
            double half = Math.Tan(Math.Clamp(fieldOfView, 1, 179) * Mathf.Deg2Rad / 2);
            float frac = (float)Math.Min(0.95, Math.Tan(30 * Mathf.Deg2Rad) / 3 / half);
            Color model = new Color(0.5f, 0.5f, 0.5f, 1f), background = new Color(0.19f, 0.3f, 0.47f, 0f);
            for (int y = 0; y < t.height; y++)
            {
                for (int x = 0; x < t.width; x++)
                {
                    bool inside = Math.Abs(x + 0.5f - t.width / 2f) < frac * t.width / 2 && Math.Abs(y + 0.5f - t.height / 2f) < frac * t.height / 2;
                    t.m_pixels[y * t.width + x] = inside ? model : background;
                }
            }
        }
    }

    /// <summary>The root of a UI.</summary>
    public class Canvas : Behaviour { }

    /// <summary>A surface look.</summary>
    public class Material : Object { }

    /// <summary>A named image (placeholder art: only the name matters).</summary>
    public class Sprite : Object
    {
        /// <summary>A sprite with a name.</summary>
        public Sprite(string _name) { name = _name; }

    }

    /// <summary>Base of drawn components.</summary>
    public class Renderer : Component { }

    /// <summary>Draws a sprite.</summary>
    public class SpriteRenderer : Renderer
    {
        /// <summary>The sprite.</summary>
        public Sprite sprite { get; set; }
    }

    /// <summary>Animation state machine; keeps its parameters.</summary>
    public class Animator : Behaviour
    {
        [NonSerialized]
        readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();

        /// <summary>A bool parameter (false when unset).</summary>
        public bool GetBool(string _name) => m_bools.TryGetValue(_name, out bool v) && v;

        /// <summary>Sets a bool parameter.</summary>
        public void SetBool(string _name, bool _value) => m_bools[_name] = _value;
    }

    #endregion
}
