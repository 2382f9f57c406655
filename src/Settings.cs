using Plugin.Settings;
using Plugin.Settings.Abstractions;
using Xamarin.Essentials;

namespace Telnevex
{
 /// <summary>
 /// This is the Settings static class that can be used in your Core solution or in any
 /// of your client applications. All settings are laid out the same exact way with getters
 /// and setters. 
 /// </summary>
 public static class Settings
  {
  /// <summary>
  /// Plain per-platform preferences, read on every access.
  /// </summary>
  private static ISettings AppSettings
  {
   get
   {
    return CrossSettings.Current;
   }
  }

  #region Setting Constants

  private const string userKey = "userKey";
  private const string pwdKey = "pwdKey";
  private const string paisKey = "paisKey";
  private const string menubar_visibleKey = "menubar_visibleKey";

  #endregion


  public static string UsernameSettings
  {
   get
   {
    return AppSettings.GetValueOrDefault(userKey, string.Empty);
   }
   set
   {
    AppSettings.AddOrUpdateValue(userKey, value);
   }
  }

  // The password is kept in the device's secure storage (Keystore, Keychain), not in the
  // preferences, which are plain text.
  public static string PasswordSettings
  {
   get
   {
    // Blocks until secure storage answers. A key that was never stored reads as an empty string.
    return SecureStorage.GetAsync(pwdKey).Result ?? string.Empty;
   }
   set
   {
    // Blocks until the write finishes, so a read right after sees the new value.
    SecureStorage.SetAsync(pwdKey, value).Wait();
   }
  }

  public static string PaisSettings
  {
      get
      {
          return AppSettings.GetValueOrDefault(paisKey, string.Empty);
      }
      set
      {
          AppSettings.AddOrUpdateValue(paisKey, value);
      }
  }

  public static int MenuVisible
  {
      get
      {
          // Reads 0 when the key was never written.
          return AppSettings.GetValueOrDefault(menubar_visibleKey, 0);
      }
      set
      {
          AppSettings.AddOrUpdateValue(menubar_visibleKey, value);
      }
  }
 }
}
