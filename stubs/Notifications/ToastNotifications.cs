// Stand-in for Windows toast notifications (Windows.UI.Notifications), which this machine
// lacks. Show reads the toast XML, keeps the toast in the history of its app id and writes
// what a person would see (title, body, launch argument, actions) as one line on standard
// output. Nobody clicks here: an activation reaches the app as its argument on a second start.
using System.Xml.Linq;
using Windows.Data.Xml.Dom;
using Windows.Foundation;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.UI.Notifications
{
    public enum NotificationSetting { Enabled, DisabledForApplication, DisabledForUser, DisabledByGroupPolicy, DisabledByManifest }

    public enum ToastDismissalReason { UserCanceled, ApplicationHidden, TimedOut }

    public sealed class ToastActivatedEventArgs(string arguments)
    {
        public string Arguments { get; } = arguments;
    }

    public sealed class ToastDismissedEventArgs(ToastDismissalReason reason)
    {
        public ToastDismissalReason Reason { get; } = reason;
    }

    public sealed class ToastFailedEventArgs(Exception error)
    {
        public Exception ErrorCode { get; } = error;
    }

    public sealed class ToastNotification(XmlDocument content)
    {
        public XmlDocument Content { get; } = content;
        public string Tag { get; set; } = "";
        public string Group { get; set; } = "";
        public DateTimeOffset? ExpirationTime { get; set; }
        /// <summary>
        /// Activated and Dismissed are never raised in this stub, unlike Windows, which raises them
        /// when the person clicks or dismisses the toast.
        /// </summary>
        public event TypedEventHandler<ToastNotification, object>? Activated;
        public event TypedEventHandler<ToastNotification, ToastDismissedEventArgs>? Dismissed;
        public event TypedEventHandler<ToastNotification, ToastFailedEventArgs>? Failed;

        internal void Fail(Exception error) => Failed?.Invoke(this, new ToastFailedEventArgs(error));
    }

    public sealed class ToastNotifier
    {
        private readonly string appId;

        internal ToastNotifier(string appId) => this.appId = appId;

        /// <summary>
        /// Always Enabled in this stub; Windows reports whether the user, group policy or the
        /// manifest has turned the app's notifications off.
        /// </summary>
        public NotificationSetting Setting => NotificationSetting.Enabled;

        public void Show(ToastNotification notification)
        {
            var toast = notification.Content.Document?.Root;
            var texts = toast?.Descendants("text").Select(text => text.Value).ToArray() ?? [];
            if (toast?.Name != "toast" || texts.Length == 0)
            {
                notification.Fail(new FormatException("Aviso sem conteúdo."));
                return;
            }
            ToastNotificationManager.History.Keep(appId, notification);
            var actions = toast.Descendants("action")
                .Select(action => (string?)action.Attribute("content") + " → " + (string?)action.Attribute("arguments"));
            Console.WriteLine($"[notificação {appId}] {texts[0]} · {string.Join(" · ", texts.Skip(1))} · abrir: {(string?)toast.Attribute("launch")}"
                + (actions.Any() ? " · ações: " + string.Join(" | ", actions) : ""));
        }
    }

    public sealed class ToastNotificationHistory
    {
        private readonly Dictionary<string, List<ToastNotification>> shown = new(StringComparer.Ordinal);

        public IReadOnlyList<ToastNotification> GetHistory(string appId)
        {
            lock (shown)
            {
                if (!shown.TryGetValue(appId, out var toasts)) return [];
                toasts.RemoveAll(toast => toast.ExpirationTime <= DateTimeOffset.Now);
                return toasts.ToArray();
            }
        }

        internal void Keep(string appId, ToastNotification toast)
        {
            lock (shown)
            {
                if (!shown.TryGetValue(appId, out var toasts)) shown[appId] = toasts = [];
                toasts.RemoveAll(other => other.Tag == toast.Tag && other.Group == toast.Group);
                toasts.Add(toast);
            }
        }
    }

    public static class ToastNotificationManager
    {
        public static ToastNotificationHistory History { get; } = new();

        public static ToastNotifier CreateToastNotifier(string applicationId) => new(applicationId);
    }
}
