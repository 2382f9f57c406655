/*
 * Reads image dimensions on Android without decoding pixels, either from a drawable resource named
 * after a file or from raw bytes. Both overloads set InJustDecodeBounds and return the width and
 * height that BitmapFactory writes into the options.
 */
using System;
using Android.Graphics;
using Xamarin.Forms;

namespace Telnevex
{
    public static class ImageMeter
    {
        public static Size GetImageSize(string fileName)
        {
            // With InJustDecodeBounds, BitmapFactory fills only OutWidth and OutHeight and
            // allocates no bitmap.
            BitmapFactory.Options options = new BitmapFactory.Options
            {
                InJustDecodeBounds = true
            };
            // Turns a file name into a drawable resource name: "my-logo.png" becomes "my_logo".
            // Only the ".png" extension is removed.
            fileName = fileName.Replace('-', '_').Replace(".png", "");
            var resourceId = Forms.Context.Resources.GetIdentifier(fileName, "drawable", Forms.Context.PackageName);
            BitmapFactory.DecodeResource(Forms.Context.Resources, resourceId, options);
            return new Size(options.OutWidth, options.OutHeight);
        }

        public static Size GetImageSize(byte[] imageBytes)
        {
            var options = new BitmapFactory.Options
            {
                InJustDecodeBounds = true
            };

            BitmapFactory.DecodeByteArray(imageBytes, 0, imageBytes.Length, options);
            return new Size(options.OutWidth, options.OutHeight);
        }
    }
}
