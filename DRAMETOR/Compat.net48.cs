using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Drametor.Jp.Desktop;

/// <summary>The members that net48 lacks and the app calls.</summary>
static class Compat
{
    extension(HttpStatusCode)
    {
        public static HttpStatusCode TooManyRequests => (HttpStatusCode)429;
    }

    // TextBox.PlaceholderText: the cue banner that Windows draws; elsewhere (Mono) the text is only kept.
    private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var text) ? text : "";
            set
            {
                Placeholders.Remove(box);
                Placeholders.Add(box, value);
                if (box.IsHandleCreated) ShowCueBanner(box);
                else box.HandleCreated += (_, _) => ShowCueBanner(box);
            }
        }
    }

    private static void ShowCueBanner(TextBox box)
    {
        try { SendMessage(box.Handle, 0x1501, (IntPtr)1, box.PlaceholderText); }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException) { }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, string lParam);
}
