// Stand-in for the SignaturePad.Forms package: a pad whose points (set by the host) are rendered to a PNG.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace SignaturePad.Forms
{
    public enum SignatureImageFormat
    {
        Png,
        Jpeg
    }

    public class SignaturePadView : View
    {
        public static readonly BindableProperty CaptionTextProperty = BindableProperty.Create(nameof(CaptionText), typeof(string), typeof(SignaturePadView));
        public static readonly BindableProperty ClearTextProperty = BindableProperty.Create(nameof(ClearText), typeof(string), typeof(SignaturePadView));

        List<Point> points = new List<Point>();

        public string CaptionText
        {
            get => (string)GetValue(CaptionTextProperty);
            set => SetValue(CaptionTextProperty, value);
        }

        public string ClearText
        {
            get => (string)GetValue(ClearTextProperty);
            set => SetValue(ClearTextProperty, value);
        }

        /// <summary>
        /// PromptText, StrokeWidth and StrokeColor are plain properties here, not bindable as in
        /// the package, so a data binding set on them does not work.
        /// </summary>
        public string PromptText { get; set; }

        public float StrokeWidth { get; set; } = 2;

        public Color StrokeColor { get; set; } = Color.Black;

        /// <summary>The drawn points; Point.Zero separates strokes.</summary>
        public IEnumerable<Point> Points
        {
            get => points;
            set => points = value?.ToList() ?? new List<Point>();
        }

        public bool IsBlank => !points.Any(p => p != Point.Zero);

        /// <summary>A PNG of the strokes on white (also for Jpeg); null when blank.</summary>
        public Task<Stream> GetImageStreamAsync(SignatureImageFormat format, bool shouldCrop = true, bool keepAspectRatio = true)
        {
            if (IsBlank)
            {
                return Task.FromResult<Stream>(null);
            }
            var drawn = points.Where(p => p != Point.Zero).ToList();
            var pad = Math.Max(1, StrokeWidth);
            var left = shouldCrop ? drawn.Min(p => p.X) - pad : 0;
            var top = shouldCrop ? drawn.Min(p => p.Y) - pad : 0;
            var w = (int)Math.Ceiling(Math.Max(shouldCrop ? 0 : Width, drawn.Max(p => p.X) + pad - left));
            var h = (int)Math.Ceiling(Math.Max(shouldCrop ? 0 : Height, drawn.Max(p => p.Y) + pad - top));
            var rgb = Enumerable.Repeat((byte)255, w * h * 3).ToArray();
            var color = StrokeColor == Color.Default ? Color.Black : StrokeColor;
            var r = pad / 2;
            for (var i = 1; i < points.Count; i++)
            {
                Point a = points[i - 1], b = points[i];
                if (a == Point.Zero || b == Point.Zero)
                {
                    continue;
                }
                var steps = Math.Max(1, (int)(a.Distance(b) * 2));
                for (var s = 0; s <= steps; s++)
                {
                    var cx = a.X + (b.X - a.X) * s / steps - left;
                    var cy = a.Y + (b.Y - a.Y) * s / steps - top;
                    for (var y = (int)(cy - r); y <= (int)(cy + r); y++)
                    {
                        for (var x = (int)(cx - r); x <= (int)(cx + r); x++)
                        {
                            if (x >= 0 && y >= 0 && x < w && y < h && (x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r + 0.5)
                            {
                                rgb[(y * w + x) * 3] = (byte)(color.R * 255);
                                rgb[(y * w + x) * 3 + 1] = (byte)(color.G * 255);
                                rgb[(y * w + x) * 3 + 2] = (byte)(color.B * 255);
                            }
                        }
                    }
                }
            }
            return Task.FromResult<Stream>(new MemoryStream(EncodePng(w, h, rgb)));
        }

        /// <summary>An 8-bit RGB PNG, each row unfiltered.</summary>
        static byte[] EncodePng(int w, int h, byte[] rgb)
        {
            var idat = new MemoryStream();
            using (var z = new ZLibStream(idat, CompressionLevel.Optimal, true))
            {
                for (var y = 0; y < h; y++)
                {
                    z.WriteByte(0);
                    z.Write(rgb, y * w * 3, w * 3);
                }
            }
            var header = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(header, w);
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), h);
            header[8] = 8;
            header[9] = 2;
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            WriteChunk(png, "IHDR", header);
            WriteChunk(png, "IDAT", idat.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void WriteChunk(Stream png, string type, byte[] data)
        {
            var chunk = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            var word = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(word, data.Length);
            png.Write(word);
            png.Write(chunk);
            var crc = 0xFFFFFFFFu;
            foreach (var b in chunk)
            {
                crc ^= b;
                for (var k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
                }
            }
            BinaryPrimitives.WriteUInt32BigEndian(word, ~crc);
            png.Write(word);
        }
    }
}
