// Stand-ins for the Plugin.VersionTracking and Plugin.LatestVersion plugins, which are not served
// here: both report the version of the running app (three parts). Opening the app store is an
// app-store stand-in that only records the request.
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Plugin.VersionTracking
{
    public class CrossVersionTracking
    {
        public static CrossVersionTracking Current { get; } = new CrossVersionTracking();

        public string CurrentVersion => Application.Current.GetType().Assembly.GetName().Version.ToString(3);
    }
}

namespace Plugin.LatestVersion
{
    public class CrossLatestVersion
    {
        public static CrossLatestVersion Current { get; } = new CrossLatestVersion();

        public string InstalledVersionNumber => VersionTracking.CrossVersionTracking.Current.CurrentVersion;

        /// <summary>How many times the app asked to open its store page.</summary>
        public int StoreOpenings { get; private set; }

        public Task OpenAppInStore()
        {
            StoreOpenings++;
            Console.WriteLine("[store] open the app's store page");
            return Task.CompletedTask;
        }
    }
}
