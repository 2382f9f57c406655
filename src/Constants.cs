/*
 * Holds layout sizes scaled by device idiom and already converted to strings, using the current
 * culture's number format.
 */
using Xamarin.Forms;

namespace Telnevex
{
#pragma warning disable IDE1006 // Naming Styles
    public class Constants
    {
        /// <summary>
        /// The scale factor is 1 on phones and 1.5 on any other idiom, so on a tablet
        /// CatalogoFontSize becomes 23 * 1.5 = "34.5".
        /// </summary>
        static double porcentual = (Device.Idiom == TargetIdiom.Phone) ? 1 : 1.5;

        public static string CatalogoFontSize = (23 * porcentual).ToString();
        public static string LogoWidth = (50 * porcentual).ToString();
        public static string LogoHeight = (48 * porcentual).ToString();
        public static string VolverWidth = (80 * porcentual).ToString();
        public static string ContinuarWidth = (140 * porcentual).ToString();
    }
#pragma warning restore IDE1006 // Naming Styles
}
