// Stand-in for the Windows toast platform (Microsoft.Toolkit.Uwp.Notifications, Windows.UI.Notifications,
// Windows.Data.Xml.Dom, Windows.Foundation), which needs WinRT and cannot run here. The builder writes
// real toast XML; the notifier prints each toast's XML to standard output and keeps the toasts "on
// screen" (History). The user's side: Click raises OnActivated on a worker thread with the clicked
// part's arguments and the typed input, as Windows does; Dismiss raises the toast's Dismissed event.
// As in the toolkit, argument values are escaped (% ; =) and a builder's arguments are added to its
// buttons too; ToastArguments.Parse reads them back.
using System.Xml.Linq;
using Windows.UI.Notifications;

namespace Microsoft.Toolkit.Uwp.Notifications
{
    /// <summary>
    /// The toolkit's ToastScenario has the same four members; the stub adds nothing here.
    /// </summary>
    public enum ToastScenario { Default, Reminder, Alarm, IncomingCall }

    public enum ToastGenericAppLogoCrop { Default, None, Circle }

    public class ToastContentBuilder
    {
        readonly List<string> _arguments = new();
        readonly XElement _binding = new("binding", new XAttribute("template", "ToastGeneric"));
        readonly List<XElement> _inputs = new();
        readonly List<ToastButton> _buttons = new();
        ToastScenario _scenario;
        XElement _audio;

        public ToastContentBuilder AddArgument(string key, string value)
        {
            _arguments.Add(ToastArguments.Pair(key, value));
            return this;
        }

        public ToastContentBuilder AddText(string text) => AddToBinding(new XElement("text", text));

        public ToastContentBuilder AddAttributionText(string text) =>
            AddToBinding(new XElement("text", new XAttribute("placement", "attribution"), text));

        public ToastContentBuilder AddAppLogoOverride(Uri uri, ToastGenericAppLogoCrop? hintCrop = null) =>
            AddToBinding(new XElement("image", new XAttribute("placement", "appLogoOverride"), new XAttribute("src", uri),
                hintCrop == null ? null : new XAttribute("hint-crop", hintCrop.ToString().ToLowerInvariant())));

        public ToastContentBuilder AddHeroImage(Uri uri) =>
            AddToBinding(new XElement("image", new XAttribute("placement", "hero"), new XAttribute("src", uri)));

        /// <summary>
        /// The second parameter here is silent. The toolkit's AddAudio takes loop before silent,
        /// and this stub never writes a loop attribute.
        /// </summary>
        public ToastContentBuilder AddAudio(Uri src, bool? silent = null)
        {
            _audio = new XElement("audio", src == null ? null : new XAttribute("src", src),
                silent == null ? null : new XAttribute("silent", silent.Value ? "true" : "false"));
            return this;
        }

        public ToastContentBuilder SetToastScenario(ToastScenario scenario)
        {
            _scenario = scenario;
            return this;
        }

        public ToastContentBuilder AddInputTextBox(string id, string placeHolderContent)
        {
            _inputs.Add(new XElement("input", new XAttribute("id", id), new XAttribute("type", "text"),
                new XAttribute("placeHolderContent", placeHolderContent)));
            return this;
        }

        public ToastContentBuilder AddButton(ToastButton button)
        {
            _buttons.Add(button);
            return this;
        }

        public ToastContent GetToastContent()
        {
            var scenario = _scenario == ToastScenario.Default ? null : _scenario.ToString();
            var toast = new XElement("toast",
                _arguments.Count == 0 ? null : new XAttribute("launch", string.Join(";", _arguments)),
                scenario == null ? null : new XAttribute("scenario", char.ToLowerInvariant(scenario[0]) + scenario.Substring(1)),
                new XElement("visual", new XElement(_binding)),
                _audio);
            if (_inputs.Count + _buttons.Count > 0)
                toast.Add(new XElement("actions", _inputs, _buttons.Select(b => b.ToXml(_arguments))));
            return new ToastContent(toast.ToString(SaveOptions.DisableFormatting));
        }

        public void Show() => Show(null);

        public void Show(Action<ToastNotification> customize)
        {
            var doc = new Windows.Data.Xml.Dom.XmlDocument();
            doc.LoadXml(GetToastContent().GetContent());
            var toast = new ToastNotification(doc);
            customize?.Invoke(toast);
            ToastNotificationManagerCompat.CreateToastNotifier().Show(toast);
        }

        ToastContentBuilder AddToBinding(XElement element)
        {
            _binding.Add(element);
            return this;
        }
    }

    public class ToastContent
    {
        readonly string _xml;

        internal ToastContent(string xml) => _xml = xml;

        public string GetContent() => _xml;
    }

    public class ToastButton
    {
        readonly List<string> _arguments = new();
        string _content = "";
        string _textBoxId;
        Uri _imageUri;
        bool _background;

        public ToastButton SetContent(string content)
        {
            _content = content;
            return this;
        }

        public ToastButton AddArgument(string key, string value)
        {
            _arguments.Add(ToastArguments.Pair(key, value));
            return this;
        }

        public ToastButton SetTextBoxId(string textBoxId)
        {
            _textBoxId = textBoxId;
            return this;
        }

        public ToastButton SetImageUri(Uri imageUri)
        {
            _imageUri = imageUri;
            return this;
        }

        public ToastButton SetBackgroundActivation()
        {
            _background = true;
            return this;
        }

        /// <summary>The button's XML, with the builder's arguments whose keys the button has not set.</summary>
        internal XElement ToXml(List<string> builder) => new("action",
            new XAttribute("content", _content),
            new XAttribute("arguments", string.Join(";", _arguments.Concat(
                builder.Where(pair => !_arguments.Any(own => own.Split('=')[0] == pair.Split('=')[0]))))),
            new XAttribute("activationType", _background ? "background" : "foreground"),
            _textBoxId == null ? null : new XAttribute("hint-inputId", _textBoxId),
            _imageUri == null ? null : new XAttribute("imageUri", _imageUri));
    }

    public class ToastArguments
    {
        readonly Dictionary<string, string> _pairs = new();

        public string this[string key] => _pairs[key];

        /// <summary>Reads "key=value" pairs, ";" between them, back into their unescaped keys and values.</summary>
        public static ToastArguments Parse(string arguments)
        {
            var parsed = new ToastArguments();
            foreach (var pair in arguments.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var at = pair.IndexOf('=');
                // A pair with no "=" makes at -1, so Substring throws. The toolkit instead reads
                // such a pair as a key with no value.
                parsed._pairs[Decode(pair.Substring(0, at))] = Decode(pair.Substring(at + 1));
            }
            return parsed;
        }

        internal static string Pair(string key, string value) => Encode(key) + "=" + Encode(value);

        static string Encode(string text) => text.Replace("%", "%25").Replace(";", "%3B").Replace("=", "%3D");

        static string Decode(string text) => text.Replace("%3D", "=").Replace("%3B", ";").Replace("%25", "%");
    }

    public class ToastNotificationActivatedEventArgsCompat
    {
        public string Argument { get; internal set; }
        public Dictionary<string, object> UserInput { get; internal set; }
    }

    public static class ToastNotificationManagerCompat
    {
        static readonly ToastNotifier Notifier = new();

        public static event Action<ToastNotificationActivatedEventArgsCompat> OnActivated;

        public static ToastNotificationHistoryCompat History { get; } = new();

        public static ToastNotifier CreateToastNotifier() => Notifier;

        internal static void Activate(string argument, Dictionary<string, object> userInput) =>
            Task.Run(() => OnActivated?.Invoke(new ToastNotificationActivatedEventArgsCompat { Argument = argument, UserInput = userInput }));
    }

    public class ToastNotificationHistoryCompat
    {
        public void Remove(string tag) => ToastNotificationManagerCompat.CreateToastNotifier().Hide(tag);

        /// <summary>The toasts on screen, oldest first.</summary>
        public IReadOnlyList<ToastNotification> GetHistory() => ToastNotificationManagerCompat.CreateToastNotifier().OnScreen();
    }
}

namespace Windows.UI.Notifications
{
    using Microsoft.Toolkit.Uwp.Notifications;
    using Windows.Foundation;

    public enum ToastDismissalReason { UserCanceled, ApplicationHidden, TimedOut }

    public class ToastDismissedEventArgs
    {
        public ToastDismissalReason Reason { get; internal set; }
    }

    public class ToastNotification
    {
        public ToastNotification(Windows.Data.Xml.Dom.XmlDocument content) => Content = content;

        public Windows.Data.Xml.Dom.XmlDocument Content { get; }
        public string Tag { get; set; }
        public event TypedEventHandler<ToastNotification, ToastDismissedEventArgs> Dismissed;

        /// <summary>User side: a click on the toast's body, or on the button with this content, with the text typed into its inputs.</summary>
        public void Click(string button = null, string typed = null)
        {
            var root = Content.Root;
            var clicked = button == null ? root : root.Descendants("action").Single(a => (string)a.Attribute("content") == button);
            var input = new Dictionary<string, object>();
            if (typed != null)
                foreach (var box in root.Descendants("input"))
                    input[(string)box.Attribute("id")] = typed;
            ToastNotificationManagerCompat.CreateToastNotifier().Hide(this);
            ToastNotificationManagerCompat.Activate((string)clicked.Attribute(button == null ? "launch" : "arguments") ?? "", input);
        }

        /// <summary>User side: the toast is swiped away, or times out and stays in the notification center.</summary>
        public void Dismiss(ToastDismissalReason reason = ToastDismissalReason.UserCanceled)
        {
            if (reason != ToastDismissalReason.TimedOut) ToastNotificationManagerCompat.CreateToastNotifier().Hide(this);
            Dismissed?.Invoke(this, new ToastDismissedEventArgs { Reason = reason });
        }
    }

    public class ToastNotifier
    {
        readonly List<ToastNotification> _onScreen = new();

        /// <summary>Shows the toast, in place of one on screen with the same tag, and prints its XML.</summary>
        public void Show(ToastNotification toast)
        {
            lock (_onScreen)
            {
                // Only Tag is matched here, and ToastNotification has no Group. Windows replaces a
                // shown toast whose tag and group both match.
                if (toast.Tag != null) _onScreen.RemoveAll(t => t.Tag == toast.Tag);
                _onScreen.Add(toast);
            }
            Console.WriteLine("toast: " + toast.Content.GetXml());
        }

        internal void Hide(string tag)
        {
            lock (_onScreen) _onScreen.RemoveAll(t => t.Tag == tag);
        }

        internal void Hide(ToastNotification toast)
        {
            lock (_onScreen) _onScreen.Remove(toast);
        }

        internal IReadOnlyList<ToastNotification> OnScreen()
        {
            lock (_onScreen) return _onScreen.ToArray();
        }
    }
}

namespace Windows.Data.Xml.Dom
{
    public class XmlDocument
    {
        XDocument _document;

        public void LoadXml(string xml) => _document = XDocument.Parse(xml);

        public string GetXml() => _document.ToString(SaveOptions.DisableFormatting);

        internal XElement Root => _document.Root;
    }
}

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}
