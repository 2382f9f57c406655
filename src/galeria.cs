/*
 * Wraps a single Xamarin.Forms ImageSource in a settable property for binding.
 */
using Xamarin.Forms;

namespace Telnevex
{
    public class galeria
    {
        public ImageSource source { get; set; }
    }
}
