/*
 * Static shortcuts that resolve the platform IGAService through DependencyService on each call and
 * forward a page name, or an exception message with its fatal flag.
 */
using Xamarin.Forms;

namespace Telnevex
{
    public static class GASConnect
    {
        public static void Track_App_Page(string PageNameToTrack, string test)
        {
            DependencyService.Get<IGAService>().Track_App_Page(PageNameToTrack);
        }

        public static void Track_App_Exception(string ExceptionMessageToTrack, bool isFatalException)
        {
            DependencyService.Get<IGAService>().Track_App_Exception(ExceptionMessageToTrack, isFatalException);
        }
    }
}
