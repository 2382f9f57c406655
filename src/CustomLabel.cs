/*
 * Label subclass with an empty constructor; it adds no behavior in the code shown.
 */
using Xamarin.Forms;

namespace Telnevex
{
    public class CustomLabel : Label
    {
        public CustomLabel()
        {

        }
    }

}
