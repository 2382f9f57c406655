/*
 * Entry subclass with an empty constructor; it adds no behavior in the code shown.
 */
using Xamarin.Forms;

namespace Telnevex
{
    public class CustomEntry : Entry
    {
        public CustomEntry()
        {

        }
    }
}
