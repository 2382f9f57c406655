// Stand-in for the Acr.UserDialogs plugin, which is not served here: the loading dialog and the
// prompt that the app calls. The loading dialog is printed; the prompt is asked through
// Xamarin.Forms' own DisplayPromptAsync, so the platform answers it like any other dialog.
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Acr.UserDialogs
{
    public enum InputType
    {
        Default,
        Name
    }

    public class PromptConfig
    {
        public InputType InputType { get; set; }
        public string OkText { get; set; } = "Ok";
        public string Title { get; set; }
    }

    public class PromptResult
    {
        public bool Ok { get; set; }
        public string Text { get; set; }
    }

    public class UserDialogs
    {
        public static UserDialogs Instance { get; } = new UserDialogs();

        public void ShowLoading(string title)
        {
            Console.WriteLine("[loading] " + title);
        }

        public void HideLoading()
        {
        }

        public IDisposable Loading(string title, Action onCancel, string cancelText, bool show)
        {
            if (show)
                ShowLoading(title);
            return new Hider(this);
        }

        public async Task<PromptResult> PromptAsync(PromptConfig config)
        {
            var keyboard = config.InputType == InputType.Name ? Keyboard.Create(KeyboardFlags.CapitalizeWord) : Keyboard.Default;
            var text = await Application.Current.MainPage.DisplayPromptAsync(config.Title, null, config.OkText, "Cancel", keyboard: keyboard);
            return new PromptResult { Ok = text != null, Text = text ?? string.Empty };
        }

        class Hider : IDisposable
        {
            readonly UserDialogs dialogs;
            public Hider(UserDialogs dialogs) { this.dialogs = dialogs; }
            public void Dispose() { dialogs.HideLoading(); }
        }
    }
}
