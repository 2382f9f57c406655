// Stand-in for Xamarin.Essentials, whose served package throws off a device: DeviceInfo, the model
// of the device the app runs on, a setting that defaults to this machine's name; and SecureStorage,
// the device's Keystore or Keychain, which is not here: its values are kept in a file of their own in
// the app's data folder, apart from the preferences.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class DeviceInfo
    {
        public static string Model { get; set; } = Environment.MachineName;
    }

    public static class SecureStorage
    {
        static readonly object locker = new object();

        static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "keystore.json");

        static Dictionary<string, string> Read()
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) : new Dictionary<string, string>();
        }

        public static Task<string> GetAsync(string key)
        {
            lock (locker)
                return Task.FromResult(Read().TryGetValue(key, out var value) ? value : null);
        }

        public static Task SetAsync(string key, string value)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            lock (locker)
            {
                var values = Read();
                values[key] = value;
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
            }
            return Task.CompletedTask;
        }
    }
}
