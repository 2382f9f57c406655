using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Telnevex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        public static App Instance;
        public static LocalDB Database;
        public static LeftMenuPage menu;
        public static CustomPage currentPage;

        public static string Pais = string.Empty;
        public static string Token = string.Empty;
        public static string User = string.Empty;
        public static int UserId;
        public static string UserPermisos = string.Empty;

        // Set by the platform before the app is created.
        public static double ScreenWidth;
        public static double ScreenHeight;

        // Filled from the server's config (see CountryPage).
        public static bool LoginActivo;
        public static bool MenuActivo;
        public static bool MenuBarraActivo;
        public static string UrlRoot = string.Empty;
        public static string UrlServiceRoot = string.Empty;
        public static string FotoExito = string.Empty;
        public static string Packs = string.Empty;
        public static string Exhibidores = string.Empty;
        public static string Lanzamientos = string.Empty;
        public static int Novedades;

        public App()
        {
            InitializeComponent();

            Instance = this;
            Database = new LocalDB();

            // Every table a page reads is created before the first sync.
            Database.CreateTable<productos>();
            Database.CreateTable<productos_new>();
            Database.CreateTable<categoria>();
            Database.CreateTable<subcategoria>();
            Database.CreateTable<marca>();
            Database.CreateTable<home>();
            Database.CreateTable<login>();
            Database.CreateTable<catalogo_sync>();
            Database.CreateTable<manuales_cat>();
            Database.CreateTable<manuales_subcat>();
            Database.CreateTable<manuales_detalle>();
            Database.CreateTable<manuales_imagen>();
            Database.CreateTable<producto_imagen>();
            Database.CreateTable<producto_imagen_exhib>();
            Database.CreateTable<producto_competencia>();
            Database.CreateTable<cluster>();
            Database.CreateTable<cluster_new>();
            Database.CreateTable<iconos>();
            Database.CreateTable<exhibidor>();
            Database.CreateTable<promocion_pack>();

            // The sync date lives in the row with id 0, which every writer updates.
            var nunca = Convert.ToDateTime("01/01/1900");
            if (Database.GetUltimaSync() == nunca)
                Database.SaveOrReplaceItem(new catalogo_sync { id = 0, fecha = nunca });

            SetRootPage(new CountryPage());
        }

        /// <summary>
        /// Shows the page as the root of a new side menu, inside a navigation page.
        /// </summary>
        public void SetRootPage(Page page)
        {
            menu = new LeftMenuPage();
            menu.Detail = new NavigationPage(page);
            MainPage = menu;
        }
    }
}
