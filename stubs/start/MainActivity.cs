// Stand-in for the app's Android head, Telnevex.Droid, which cannot run here: MainActivity's part
// (the settings, the platform, the screen size, then the app) and the platform services that it
// registers: analytics (printed and kept) and the share sheet (printed and kept).
//   TELNEVEX_SERVER     address of the backend, its file root and storage root (http://127.0.0.1:5080/)
//   TELNEVEX_PLATFORM   Android or iOS (Android)
//   TELNEVEX_IDIOM      Phone or Tablet (Phone)
//   TELNEVEX_SCREEN     width x height of the screen in units (411x731)
//   TELNEVEX_DEVICE     the device model (this machine's name)
//   TELNEVEX_DATA       the app's private folder, where its database and settings live (~/.local/share/telnevex)
using System;
using System.Collections.Generic;
using System.IO;
using Telnevex.Interfaces;
using Telnevex.StandIn;
using Xamarin.Forms;

namespace Telnevex.Droid
{
    public static class MainActivity
    {
        public static void Main(string[] args)
        {
            OnCreate(Environment.GetEnvironmentVariable);
            // The app runs until the input closes.
            while (Console.In.ReadLine() != null)
            {
            }
        }

        /// <summary>Starts the app with the settings that the function gives by name.</summary>
        public static Platform OnCreate(Func<string, string> setting)
        {
            string Get(string name, string fallback) => string.IsNullOrEmpty(setting(name)) ? fallback : setting(name);

            // Android gives the app a private folder, which MyDocuments names; here it is HOME/Documents.
            var data = Get("TELNEVEX_DATA", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "telnevex"));
            Environment.SetEnvironmentVariable("HOME", data);
            Directory.CreateDirectory(Path.Combine(data, "Documents"));

            var server = Get("TELNEVEX_SERVER", "http://127.0.0.1:5080/").TrimEnd('/') + "/";
            RestURL.baseAddress_ = server;
            RestURL.baseURL = server + "files/pim";
            Xamarin.Essentials.DeviceInfo.Model = Get("TELNEVEX_DEVICE", Environment.MachineName);

            var screen = Get("TELNEVEX_SCREEN", "411x731").Split('x');
            App.ScreenWidth = double.Parse(screen[0]);
            App.ScreenHeight = double.Parse(screen[1]);

            var platform = Platform.Init(Get("TELNEVEX_PLATFORM", Device.Android), (TargetIdiom)Enum.Parse(typeof(TargetIdiom), Get("TELNEVEX_IDIOM", "Phone")), new Size(App.ScreenWidth, App.ScreenHeight));
            var analytics = new AnalyticsService();
            DependencyService.RegisterSingleton<IAnalyticsService>(analytics);
            DependencyService.RegisterSingleton<IGAService>(analytics);
            DependencyService.RegisterSingleton<IShare>(new ShareService());

            platform.Invoke(() => platform.Load(new App())).Wait();
            return platform;
        }
    }

    public class AnalyticsService : IAnalyticsService, IGAService
    {
        public List<string> Events { get; } = new List<string>();

        void Keep(string text)
        {
            Events.Add(text);
            Console.WriteLine("[analytics] " + text);
        }

        public void LogEvent(string eventName, string country, string screen) => Keep(eventName + " " + country + " " + screen);

        public void Track_App_Page(string page) => Keep("page " + page);

        public void Track_App_Exception(string message, bool isFatal) => Keep((isFatal ? "fatal " : "exception ") + message);
    }

    public class ShareService : IShare
    {
        public List<string> Shared { get; } = new List<string>();

        public void ShareText(string title, string text)
        {
            Shared.Add(title + " " + text);
            Console.WriteLine("[share] " + title + ": " + text);
        }
    }
}
