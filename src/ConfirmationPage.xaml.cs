/*
 * Registration confirmation screen. The constructor logs an analytics event tagged with the
 * upper-cased country code. It then makes btnVolver, when tapped, clear the navigation stack
 * through Util.ClearStackAndNavigateFirst, passing this page's Navigation and 2.
 */
using Telnevex.Interfaces;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Telnevex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConfirmationPage : CustomPage
    {
        public ConfirmationPage()
        {
            InitializeComponent();

            string pais = App.Pais.ToUpper() == "AR" ? "Argentina" : App.Pais.ToUpper() == "UY" ? "Uruguay" : "Chile";
            DependencyService.Get<IAnalyticsService>().LogEvent("event_" + App.Pais.ToUpper(), App.Pais.ToUpper(), "Pantalla de confirmacion de registro");

            var tgr = new TapGestureRecognizer();
            tgr.Tapped += (s, e) =>
            {
                // The tap handler only calls the helper, so the stack handling is decided entirely
                // by Util and the count of 2.
                Util.ClearStackAndNavigateFirst(Navigation, 2);
            };
            btnVolver.GestureRecognizers.Add(tgr);
        }
    }
}
