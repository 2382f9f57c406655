/*
 * ContentPage base class whose constructor hides the navigation bar inside a NavigationPage.
 */
using Xamarin.Forms;

namespace Telnevex
{
	public class CustomPage : ContentPage
    {
        public CustomPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);
        }
    }
}
