// Stand-in for Xamarin.Essentials' DeviceInfo, whose served package throws off a device: the model
// of the device the app runs on, a setting that defaults to this machine's name.
using System;

namespace Xamarin.Essentials
{
    public static class DeviceInfo
    {
        public static string Model { get; set; } = Environment.MachineName;
    }
}
