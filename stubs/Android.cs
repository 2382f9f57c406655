// Stand-ins for the Android host, which does not run here: the resource id update of the
// generated Resource class, the drawable resources of the app (the files under
// Resources/drawable beside the app), the app's Context, and BitmapFactory reading the size of a
// PNG or JPEG image.
using System;
using System.IO;
using System.Linq;
using Android.Content;

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        /// <summary>On Android this merges the ids of library resources; this app has none.</summary>
        public static void UpdateIdValues()
        {
        }
    }
}

namespace Android.Content.Res
{
    public class Resources
    {
        // Android numbers the drawables of an app from 0x7f020001.
        const int DrawableBase = 0x7f020000;

        static string[] Drawables()
        {
            var dir = Path.Combine(AppContext.BaseDirectory, "Resources", "drawable");
            return Directory.Exists(dir) ? Directory.GetFiles(dir).OrderBy(f => f, StringComparer.Ordinal).ToArray() : new string[0];
        }

        /// <summary>The id of a drawable by its name without extension, or 0 when there is none.</summary>
        public int GetIdentifier(string name, string defType, string defPackage)
        {
            var index = defType == "drawable" ? Array.FindIndex(Drawables(), f => Path.GetFileNameWithoutExtension(f) == name) : -1;
            return index < 0 ? 0 : DrawableBase + index + 1;
        }

        internal string GetPath(int id)
        {
            var files = Drawables();
            var index = id - DrawableBase - 1;
            return index >= 0 && index < files.Length ? files[index] : null;
        }
    }
}

namespace Android.Content
{
    public class Context
    {
        public Res.Resources Resources { get; } = new Res.Resources();
        public string PackageName { get; set; } = "com.telnevex";
    }
}

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static Context Context { get; set; } = new Context();
    }
}

namespace Android.Graphics
{
    public class Bitmap
    {
    }

    public static class BitmapFactory
    {
        public class Options
        {
            public bool InJustDecodeBounds { get; set; }
            public int OutWidth { get; set; }
            public int OutHeight { get; set; }
        }

        /// <summary>Reads the size into the options; no pixels are decoded here, so it gives null.</summary>
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length, Options opts)
        {
            var size = ReadSize(data, offset, length);
            opts.OutWidth = size.Item1;
            opts.OutHeight = size.Item2;
            return null;
        }

        public static Bitmap DecodeResource(Content.Res.Resources res, int id, Options opts)
        {
            var path = res.GetPath(id);
            var data = path == null ? new byte[0] : File.ReadAllBytes(path);
            return DecodeByteArray(data, 0, data.Length, opts);
        }

        /// <summary>Width and height of a PNG or JPEG image, or -1 and -1 when it is neither.</summary>
        static Tuple<int, int> ReadSize(byte[] d, int offset, int length)
        {
            int end = offset + length;
            // PNG: the signature, then the IHDR chunk with the width and height in big-endian.
            if (length >= 24 && d[offset] == 0x89 && d[offset + 1] == 'P' && d[offset + 2] == 'N' && d[offset + 3] == 'G')
                return Tuple.Create(BigEndian(d, offset + 16, 4), BigEndian(d, offset + 20, 4));
            // JPEG: walk the segments up to a start-of-frame marker, which holds the height and width.
            if (length >= 4 && d[offset] == 0xFF && d[offset + 1] == 0xD8)
            {
                int i = offset + 2;
                while (i + 9 < end && d[i] == 0xFF)
                {
                    byte marker = d[i + 1];
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                        return Tuple.Create(BigEndian(d, i + 7, 2), BigEndian(d, i + 5, 2));
                    i += 2 + BigEndian(d, i + 2, 2);
                }
            }
            return Tuple.Create(-1, -1);
        }

        static int BigEndian(byte[] d, int at, int count)
        {
            int value = 0;
            for (int i = 0; i < count; i++)
                value = value << 8 | d[at + i];
            return value;
        }
    }
}
