/*
 * Wraps one content view that a pinch zooms and a pan moves once it is zoomed. The scale never
 * drops below 1, and the content is anchored at its top-left corner. For that reason translations
 * stay between minus size times (scale − 1) and 0, which keeps the scaled content covering the
 * container. A running gesture works from the offsets committed when the last pinch or pan
 * completed, and the offsets are updated again when a gesture completes.
 */
using System;
using Xamarin.Forms;

namespace Telnevex
{
    /// <summary>
    /// Holds a view that the user can zoom with a pinch and move with a pan.
    /// </summary>
    public class PinchAndPanContainer : ContentView
    {
        /// <summary>
        /// currentScale is the scale being applied; startScale is the content's scale when the
        /// current pinch began.
        /// </summary>
        double currentScale = 1;
        double startScale = 1;
        /// <summary>
        /// These are the translations committed when the last gesture completed.
        /// </summary>
        double xOffset = 0;
        double yOffset = 0;

        public PinchAndPanContainer()
        {
            var pinch = new PinchGestureRecognizer();
            pinch.PinchUpdated += OnPinchUpdated;
            GestureRecognizers.Add(pinch);

            var pan = new PanGestureRecognizer();
            pan.PanUpdated += OnPanUpdated;
            GestureRecognizers.Add(pan);
        }

        /// <summary>
        /// Sets the scale of the content, never below 1.
        /// </summary>
        public void UpdateScale(double scale)
        {
            // Values below 1 become 1; the translation is left as it is.
            currentScale = Math.Max(1, scale);
            if (Content != null)
                Content.Scale = currentScale;
        }

        void OnPinchUpdated(object sender, PinchGestureUpdatedEventArgs e)
        {
            if (e.Status == GestureStatus.Started)
            {
                // The anchor moves to the top-left so that growth goes right and down, matching
                // the clamp ranges below.
                startScale = Content.Scale;
                Content.AnchorX = 0;
                Content.AnchorY = 0;
            }
            else if (e.Status == GestureStatus.Running)
            {
                // e.Scale is the change since the last update; for example, startScale 2 and
                // e.Scale 1.05 add 0.1.
                currentScale = Math.Max(1, currentScale + (e.Scale - 1) * startScale);

                // The point under the fingers stays in place while the content grows.
                double renderedX = Content.X + xOffset;
                // This is the content's rendered left edge as a fraction of the container width,
                // used to map ScaleOrigin into content fractions.
                double deltaX = renderedX / Width;
                double deltaWidth = Width / (Content.Width * startScale);
                double originX = (e.ScaleOrigin.X - deltaX) * deltaWidth;

                double renderedY = Content.Y + yOffset;
                double deltaY = renderedY / Height;
                double deltaHeight = Height / (Content.Height * startScale);
                double originY = (e.ScaleOrigin.Y - deltaY) * deltaHeight;

                // For example, originX 0.5, width 100 and a scale going from 1 to 1.2 move the
                // content 10 to the left of xOffset.
                double targetX = xOffset - (originX * Content.Width) * (currentScale - startScale);
                double targetY = yOffset - (originY * Content.Height) * (currentScale - startScale);

                // For example, width 100 at scale 2 allows a translation from −100 to 0.
                Content.TranslationX = Clamp(targetX, -Content.Width * (currentScale - 1), 0);
                Content.TranslationY = Clamp(targetY, -Content.Height * (currentScale - 1), 0);
                Content.Scale = currentScale;
            }
            else if (e.Status == GestureStatus.Completed)
            {
                // The offsets are committed only on Completed; other statuses leave the earlier
                // values in place.
                xOffset = Content.TranslationX;
                yOffset = Content.TranslationY;
            }
        }

        void OnPanUpdated(object sender, PanUpdatedEventArgs e)
        {
            if (Content == null || Content.Scale <= 1)
                return;

            if (e.StatusType == GestureStatus.Running)
            {
                // TotalX is measured from the start of the pan, so it is added to the committed
                // offset and not accumulated.
                Content.TranslationX = Clamp(xOffset + e.TotalX, -Content.Width * (Content.Scale - 1), 0);
                Content.TranslationY = Clamp(yOffset + e.TotalY, -Content.Height * (Content.Scale - 1), 0);
            }
            else if (e.StatusType == GestureStatus.Completed)
            {
                xOffset = Content.TranslationX;
                yOffset = Content.TranslationY;
            }
        }

        static double Clamp(double value, double min, double max)
        {
            // The bounds passed in always have min ≤ max, because a scale of at least 1 makes min
            // ≤ 0.
            return Math.Min(Math.Max(value, min), max);
        }
    }
}
