using Xamarin.Forms;

namespace Telnevex
{
    public class CustomPicker : Picker
    {
        /// <summary>
        /// Name of the item property shown for each item.
        /// </summary>
        public string DisplayProperty
        {
            get { return (ItemDisplayBinding as Binding)?.Path; }
            set { ItemDisplayBinding = new Binding(value); }
        }
    }
}
