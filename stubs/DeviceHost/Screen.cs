// Stand-in for the phone's screen and touch: prints the page in front as text, numbering what can
// be tapped or typed into, and carries out the user's commands.
using System.Reflection;
using Plugin.LocalNotification;

namespace DaltaNia.DeviceHost;

public sealed partial class Phone
{
    private readonly List<Element> _numbered = new();
    private readonly List<View> _itemViews = new();

    /// <summary>
    /// The page in front as text; what can be tapped or typed into gets a number.
    /// </summary>
    public string Look() => Run(() =>
    {
        _numbered.Clear();
        foreach (var view in _itemViews)
            view.Parent = null;
        _itemViews.Clear();
        var lines = new List<string> { $"=== {_shownPage?.Title} ===" };
        if (_shownPage != null)
            Describe(_shownPage, lines, "");
        return string.Join(Environment.NewLine, lines);
    }).GetAwaiter().GetResult();

    /// <summary>
    /// The number that a fresh look gives to the first element whose line holds the text.
    /// </summary>
    public int NumberOf(string text)
    {
        var screen = Look();
        var line = screen.Split(Environment.NewLine).First(l => l.Contains(text) && l.TrimStart().StartsWith('['));
        return int.Parse(line.TrimStart()[1..line.TrimStart().IndexOf(']')]);
    }

    private List<string> Describe(Element element)
    {
        var lines = new List<string>();
        Describe(element, lines, "");
        return lines.Select(l => l.Trim()).ToList();
    }

    private void Describe(Element element, List<string> lines, string indent)
    {
        if (element is VisualElement { IsVisible: false })
            return;

        string Number(Element e)
        {
            _numbered.Add(e);
            return $"[{_numbered.Count}] ";
        }

        var tappable = element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any();
        switch (element)
        {
            case Label label:
                lines.Add(indent + (tappable ? Number(label) : "") + label.Text);
                return;
            case Entry entry:
                lines.Add($"{indent}{Number(entry)}<{entry.Placeholder}> {entry.Text}");
                return;
            case Button button:
                var text = button.Text ?? (button.ImageSource as FileImageSource)?.File;
                lines.Add($"{indent}{Number(button)}({text}){(button.IsEnabled ? "" : " disattivato")}");
                return;
            case Image image:
                lines.Add($"{indent}<immagine {(image.Source as UriImageSource)?.Uri.ToString() ?? (image.Source as FileImageSource)?.File}>");
                return;
            case ActivityIndicator indicator:
                if (indicator.IsRunning)
                    lines.Add(indent + "(caricamento...)");
                return;
            case CollectionView list:
                var items = list.ItemsSource?.Cast<object>().ToList() ?? new();
                if (items.Count == 0)
                    lines.Add(indent + list.EmptyView);
                foreach (var item in items)
                {
                    // Each look builds a fresh view from the template for every item, bound to it
                    // and parented to the list. MAUI's CollectionView on a device creates and
                    // recycles views only for the items on screen.
                    var itemView = (View)list.ItemTemplate.CreateContent();
                    itemView.BindingContext = item;
                    itemView.Parent = list;
                    _itemViews.Add(itemView);
                    lines.Add(indent + "--");
                    Describe(itemView, lines, indent + "  ");
                }
                return;
        }

        if (tappable)
            lines.Add($"{indent}{Number(element)}(tocca fuori)");
        var children = element switch
        {
            Layout layout => layout.Children.OfType<Element>(),
            ContentPage page => new[] { page.Content },
            ContentView content => new[] { content.Content },
            Border border => new[] { border.Content },
            ScrollView scroll => new[] { scroll.Content },
            _ => Enumerable.Empty<Element?>()
        };
        // Later children are drawn on top: an open overlay hides what lies under it
        var shown = children.OfType<Element>().Where(c => c is not VisualElement { IsVisible: false }).ToList();
        // Only the last visible child with ZIndex above zero is listed, and none of its siblings
        // are. MAUI draws every visible child and only puts that one on top. Hidden children were
        // dropped first, so a hidden overlay never hides anything here.
        var overlay = shown.LastOrDefault(c => c is VisualElement { ZIndex: > 0 });
        foreach (var child in overlay != null ? new List<Element> { overlay } : shown)
            Describe(child, lines, indent + "  ");
    }

    private void Tap(Element element)
    {
        switch (element)
        {
            case Button button when button.IsEnabled:
                ((IButtonController)button).SendClicked();
                break;
            case View view:
                foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>())
                {
                    // The tap reaches every tap recognizer on the view at once through MAUI's
                    // non-public SendTapped with no position, rather than through a touch on the
                    // screen.
                    typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.NonPublic | BindingFlags.Instance)!
                        .Invoke(tap, new object?[] { view, null });
                }
                break;
        }
    }

    /// <summary>
    /// Carries out one command; false once the user quits.
    /// </summary>
    public bool Execute(string line)
    {
        var words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        var command = words.FirstOrDefault() ?? "look";
        int.TryParse(words.ElementAtOrDefault(1), out var number);
        var shade = LocalNotificationCenter.Current;

        switch (command)
        {
            case "quit":
                return false;
            case "look":
                break;
            case "tap" when number >= 1 && number <= _numbered.Count:
                var target = _numbered[number - 1];
                Run(() => Tap(target));
                break;
            case "type" when number >= 1 && number <= _numbered.Count && _numbered[number - 1] is Entry entry:
                // The keyboard stops at the field's length before the app sees the text
                var typed = words.ElementAtOrDefault(2) ?? "";
                Run(() => entry.Text = entry.MaxLength >= 0 && typed.Length > entry.MaxLength ? typed[..entry.MaxLength] : typed);
                break;
            case "wait":
                Thread.Sleep(TimeSpan.FromSeconds(number));
                break;
            case "sleep":
                Run(() => ((IWindow)Window).Stopped());
                break;
            case "resume":
                Run(() => ((IWindow)Window).Resumed());
                break;
            case "notifications":
                var shown = shade.Shown;
                Console.WriteLine(shown.Count == 0 ? "[Notifiche] nessuna" : "[Notifiche]");
                for (var k = 0; k < shown.Count; k++)
                    Console.WriteLine($"  {k + 1}. {shown[k].Title}: {shown[k].Description}");
                return true;
            case "open" when number >= 1 && number <= shade.Shown.Count:
                var request = shade.Shown[number - 1];
                Run(() => shade.Tap(request));
                break;
            default:
                Console.WriteLine("Comandi: tap N, type N TESTO, look, notifications, open K, sleep, resume, wait SECONDI, quit");
                return true;
        }
        WaitIdle();
        Console.WriteLine(Look());
        return true;
    }
}
