/*
 * Builds the side menu of a master-detail layout for the signed-in user. Each option, when tapped,
 * sends a "refresh" message through MessagingCenter, with a newly built page as the sender.
 * Options are hidden when the current country code is not found in the matching App list string. A
 * search box filters the local catalogue and sends the matches the same way, or alerts when
 * nothing matches.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Linq;
using Xamarin.Essentials;
using Acr.UserDialogs;

namespace Telnevex
{
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class LeftMenuPageMaster : CustomPage
  {
    public ListView ListView;

    public LeftMenuPageMaster()
    {
      InitializeComponent();
      // The model name is lowercased and substring-matched, so any iPhone model name containing
      // "10" through "14" anywhere gets the extra padding.
      if (DeviceInfo.Model.ToLower().Contains("iphone") && (DeviceInfo.Model.ToLower().Contains("10") || DeviceInfo.Model.ToLower().Contains("11") || DeviceInfo.Model.ToLower().Contains("12") || DeviceInfo.Model.ToLower().Contains("13") || DeviceInfo.Model.ToLower().Contains("14")))
        this.mainGrid.Padding = new Thickness(40,50,40,35);

      lblUsuario.Text = App.User.ToUpper();

      TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
      tapGestureRecognizer.Tapped += (sender, e) =>
      {
        // Tapping the close button only hides the flyout; the detail page stays as it is.
        App.menu.IsPresented = false;
      };
      btnCerrar.GestureRecognizers.Add(tapGestureRecognizer);

      TapGestureRecognizer tapGestureRecognizerOp1 = new TapGestureRecognizer();
      tapGestureRecognizerOp1.Tapped += (sender, e) =>
      {
        // No navigation happens here: subscribers to "refresh" receive the new page instance as
        // the sender and decide what to show.
        MessagingCenter.Send<CustomPage>(new MainPageCatalogo(), "refresh");
      };
      btnOpcion1.GestureRecognizers.Add(tapGestureRecognizerOp1);

      TapGestureRecognizer tapGestureRecognizerOp2 = new TapGestureRecognizer();
      tapGestureRecognizerOp2.Tapped += (sender, e) =>
      {
        MessagingCenter.Send<CustomPage>(new MainPageManuales(), "refresh");
      };
      btnOpcion2.GestureRecognizers.Add(tapGestureRecognizerOp2);

      // This is a plain substring test against the country code, which is not lowercased itself;
      // for example, a list "ar,cl" keeps the option for "cl" but hides it for "uy".
      if (!App.FotoExito.ToLower().Contains(App.Pais))
      {
        btnOpcion2.IsVisible = false;
      }

      TapGestureRecognizer tapGestureRecognizerOp3 = new TapGestureRecognizer();
      tapGestureRecognizerOp3.Tapped += async(sender, e) =>
      {
        MessagingCenter.Send<CustomPage>(new PromoPackPage(), "refresh");
      };
      btnOpcion3.GestureRecognizers.Add(tapGestureRecognizerOp3);

      if (!App.Packs.ToLower().Contains(App.Pais))
      {
        btnOpcion3.IsVisible = false;
      }

      TapGestureRecognizer tapGestureRecognizerOp4 = new TapGestureRecognizer();
      tapGestureRecognizerOp4.Tapped += async (sender, e) =>
     {
       MessagingCenter.Send<CustomPage>(new MainPageExhibidores(), "refresh");
     };
      btnOpcion4.GestureRecognizers.Add(tapGestureRecognizerOp4);

      if (!App.Exhibidores.ToLower().Contains(App.Pais))
      {
        btnOpcion4.IsVisible = false;
      }

      TapGestureRecognizer tapGestureRecognizerOp5 = new TapGestureRecognizer();
      tapGestureRecognizerOp5.Tapped += async (sender, e) =>
      {
        MessagingCenter.Send<CustomPage>(new MainPageCatalogoNew(), "refresh");
      };
      btnOpcion5.GestureRecognizers.Add(tapGestureRecognizerOp5);

      if (!App.Lanzamientos.ToLower().Contains(App.Pais))
      {
        btnOpcion5.IsVisible = false;
      }
      // Only "cl" gets the alternative label; every other country shows the default text.
      lblOpcion5.Text = (App.Pais == "cl") ? "Innovaciones" : "Futuros Lanzamientos";


      TapGestureRecognizer tapGestureRecognizerOp7 = new TapGestureRecognizer();
      tapGestureRecognizerOp7.Tapped += (sender, e) =>
      {
        // Replacing the root page with the login page leaves the whole menu/detail structure
        // behind.
        App.Instance.SetRootPage(new LoginPage());
      };
      btnOpcion7.GestureRecognizers.Add(tapGestureRecognizerOp7);

      TapGestureRecognizer tapGestureRecognizerbtnBuscar = new TapGestureRecognizer();
      tapGestureRecognizerbtnBuscar.Tapped += async (sender, e) =>
      {
        await Buscar();
      };
      btnBuscar.GestureRecognizers.Add(tapGestureRecognizerbtnBuscar);

      // Pressing return in the search box runs the same search as tapping the search button.
      txtBusqueda.Completed += async (sender, e) =>
      {
        await Buscar();
      };

      // With "ar" the address has no suffix; with "cl" it becomes "_ch", and with "uy" it becomes
      // "_uy".
      string sufijoPais = (App.Pais == "ar") ? string.Empty : "_" + App.Pais.Replace("cl","ch");
      lblSoporte.Text = "soporte" + sufijoPais + "@support-desk.example";
    }

    private async System.Threading.Tasks.Task Buscar()
    {
      if (string.IsNullOrWhiteSpace(txtBusqueda.Text))
      {
        await DisplayAlert("Telnevex", "Debe ingresar un código EAN o Descripción.", "Cerrar");
        return;
      }
      if (!string.IsNullOrWhiteSpace(txtBusqueda.Text))
      {
        try
        {
          var catalogo = App.Database.GetCatalogo();
          
          // This is a case-insensitive substring match across five fields, and null fields are
          // skipped. For example, "77" matches any product whose EAN or other listed field
          // contains "77".
          catalogo = catalogo.Where(x =>
          ((x.ean != null && x.ean.ToLower().Contains(txtBusqueda.Text.ToLower())) ||
          (x.nombre != null && x.nombre.ToLower().Contains(txtBusqueda.Text.ToLower())) ||
           (x.fert != null && x.fert.ToLower().Contains(txtBusqueda.Text.ToLower())) ||
           (x.descripcion != null && x.descripcion.ToLower().Contains(txtBusqueda.Text.ToLower())) ||
          (x.erp != null && x.erp.ToLower().Contains(txtBusqueda.Text.ToLower())))

          ).ToList();

          // The box is cleared before the outcome is known, so the user retypes after both a hit
          // and a miss.
          txtBusqueda.Text = string.Empty;
          if (catalogo.Count == 0)
          {
           UserDialogs.Instance.HideLoading();
            await DisplayAlert("Telnevex", "La búsqueda no arrojó ningún resultado.", "Cerrar");
            
          }
          else {
            // The filtered list goes to the catalogue page's constructor, so the detail side shows
            // only the matches.
            MessagingCenter.Send<CustomPage>(new MainPageCatalogo(catalogo), "refresh");
          }
         
          UserDialogs.Instance.HideLoading();
        }
        catch (Exception ex)
        {
          // Failures only go to the console; the user gets no alert and the search box may keep
          // its text.
          UserDialogs.Instance.HideLoading();
          Console.WriteLine(ex.Message);
        }
      }
    }
  }

  public class LeftMenuPageMenuItem
  {
    public LeftMenuPageMenuItem()
    {
      // Every new item targets MenuPage unless a caller sets TargetType afterwards.
      TargetType = typeof(MenuPage);

    }
    public int Id { get; set; }
    public string Title { get; set; }

    public Type TargetType { get; set; }
  }
}
