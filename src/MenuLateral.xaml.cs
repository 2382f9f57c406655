/*
 * Builds a master-detail shell. Picking a menu item replaces the detail with a fresh navigation
 * stack holding a new page of the item's type. Any page can also send a CustomPage with the
 * "refresh" message, and it is pushed onto the current detail stack. That message is only handled
 * while the menu page is on screen, between OnAppearing and OnDisappearing.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Telnevex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LeftMenuPage : MasterDetailPage
    {
        public int DrawerWidth
        {
            get => DrawerWidthProperty;
            set => DrawerWidthProperty = value;
        }
        /// <summary>
        /// DrawerWidth reads and writes this public field directly, so both names share one value,
        /// starting at 800.
        /// </summary>
        public int DrawerWidthProperty = 800;
        
        public LeftMenuPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Any CustomPage sent with "refresh" is pushed onto the current detail stack and
            // becomes App.currentPage; the drawer then closes. Subscribed on each appearing, as
            // the subscription ends when the menu disappears.
            MessagingCenter.Subscribe<CustomPage>(this, "refresh",
                async (page) =>
                {
                    App.currentPage = page;
                    await Detail.Navigation.PushAsync(page);
                    IsPresented = false;
                }, null);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            MessagingCenter.Unsubscribe<CustomPage>(this, "refresh");
        }
        
        void ListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            var item = e.SelectedItem as LeftMenuPageMenuItem;
            if (item == null)
                return;

            // Activator.CreateInstance(Type) needs TargetType to have a public parameterless
            // constructor, otherwise it throws here.
            var page = (Page)Activator.CreateInstance(item.TargetType);
            page.Title = item.Title;

            // Assigning a new NavigationPage drops the whole previous detail stack instead of
            // pushing onto it.
            Detail = new NavigationPage(page);
            IsPresented = false;

            // Clearing the selection lets the same item be picked again; the resulting null
            // selection event returns at the null check above.
            MasterPage.ListView.SelectedItem = null; 
        }

    }
}
