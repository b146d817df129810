// Stand-in for the phone: starts the shared app as Droid/MauiProgram.cs does, with stand-ins for
// Google's sign-in and the location service and without analytics, opens its window without a
// platform, and takes typed taps on the page in front.
using System.Globalization;
using System.Reflection;
using Lanvavia.App;
using Lanvavia.App.Controls;
using Lanvavia.App.Services;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;

namespace PhoneHost;

public sealed class Phone : IDisposable
{
    private readonly UiLoop _loop = new();
    private IMauiContext _context = null!;
    private Window _window = null!;

    private Application _app = null!;

    /// <summary>
    /// How long a command is given to finish its animations and server calls before the page is
    /// read.
    /// </summary>
    private static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Starts the app; services, when given, may replace a registration, as a test does.
    /// </summary>
    public static Phone Start(Action<IServiceCollection>? services = null)
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        var phone = new Phone();
        DispatcherProvider.SetCurrent(phone._loop);
        new Device().Install();

        var builder = MauiApp.CreateBuilder()
            .UseSharedMauiApp()
            .ConfigureMauiHandlers(handlers => handlers.AddHandler<LanvaviaMap, MapHandler>());
        builder.Services.AddSingleton<ITeamService, TeamService>();
        builder.Services.AddSingleton<IAuthService, GoogleSignIn>();
        builder.Services.AddSingleton<ILocationManager, LocationService>();
        services?.Invoke(builder.Services);
        var mauiApp = builder.Build();

        phone._loop.Invoke(() => phone.Open(mauiApp.Services));
        Thread.Sleep(Settle);
        return phone;
    }

    private bool Open(IServiceProvider services)
    {
        _context = new MauiContext(services);
        _app = (Application)services.GetRequiredService<IApplication>();
        _app.Handler = new StandInHandler(_context);
        _window = (Window)((IApplication)_app).CreateWindow(new ActivationState(_context));
        _window.Handler = new StandInHandler(_context);
        // As a platform's Shell renderer does, the content in front gets its page.
        var shell = (Shell)_window.Page!;
        shell.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Shell.CurrentItem)) ShowShellContent(shell);
        };
        ShowShellContent(shell);
        return true;
    }

    private void ShowShellContent(Shell shell)
    {
        var page = ((IShellContentController)shell.CurrentItem.CurrentItem.CurrentItem).GetOrCreateContent();
        // The Google map is made with its page, so the map stand-in joins it here.
        foreach (var map in Tree(page).OfType<LanvaviaMap>().Where(m => m.Handler == null))
        {
            map.ToHandler(_context);
        }
    }

    /// <summary>
    /// Runs one command (tap, pick, open, show) on the main thread, then lets it settle.
    /// </summary>
    public void Run(string line)
    {
        var parts = line.Trim().Split(' ', 2);
        var argument = parts.Length > 1 ? parts[1].Trim() : "";
        switch (parts[0])
        {
            case "tap": Until(() => Tap(argument), $"nothing to tap: {argument}"); break;
            case "pick": Until(() => Pick(argument), $"no row: {argument}"); break;
            case "open": _loop.Invoke(() => { _app.SendOnAppLinkRequestReceived(new Uri(argument)); return true; }); break;
            case "wait": Thread.Sleep(TimeSpan.FromSeconds(double.Parse(argument, CultureInfo.InvariantCulture))); return;
            case "show": return;
            default: Console.WriteLine($"unknown command: {parts[0]} (tap NAME, pick TEXT, open URI, wait SECONDS, show)"); return;
        }
        Thread.Sleep(Settle);
    }

    /// <summary>
    /// As a person waits for what they mean to tap to show up, a command whose target is not on
    /// the page yet is tried again for up to 5 seconds.
    /// </summary>
    private void Until(Func<bool> command, string complaint)
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!_loop.Invoke(command))
        {
            if (DateTime.UtcNow > deadline)
            {
                Console.WriteLine(complaint);
                return;
            }
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// The page in front: the top modal page, else the Shell's page.
    /// </summary>
    public Page FrontPage => _loop.Invoke(() => _window.Navigation.ModalStack.LastOrDefault() ?? ((Shell)_window.Page!).CurrentPage);

    /// <summary>
    /// The page's type and the text of its visible labels, buttons, entries, switches and list rows.
    /// </summary>
    public List<string> Screen() => _loop.Invoke(() =>
    {
        var page = FrontPage;
        var lines = new List<string> { $"[{page.GetType().Name}]" };
        foreach (var element in Tree(page))
        {
            switch (element)
            {
                case Label { Text.Length: > 0 } label: lines.Add($"  label: {label.Text}"); break;
                case Button button: lines.Add($"  button: {button.Text}"); break;
                case Entry entry: lines.Add($"  entry: {entry.Text}"); break;
                case Switch toggle: lines.Add($"  switch: {toggle.IsToggled}"); break;
                case ListView list: lines.AddRange(Rows(list).Select(r => $"  row: {r.Text}")); break;
            }
        }
        return lines;
    });

    public void Show() => Console.WriteLine(string.Join(Environment.NewLine, Screen()));

    private bool Tap(string name)
    {
        var page = FrontPage;
        var named = NameScope.GetNameScope(page)?.FindByName(name);
        var target = Tree(page).FirstOrDefault(e => ReferenceEquals(named, e))
            ?? Tree(page).FirstOrDefault(e => e is Button b && b.Text == name || e is Label l && l.Text == name);
        // As on a phone, a disabled control takes no tap.
        if (target is VisualElement { IsEnabled: false })
        {
            Console.WriteLine($"disabled: {name}");
            return true;
        }
        if (target is Button button)
        {
            button.SendClicked();
            return true;
        }
        if (target is Switch toggle)
        {
            toggle.IsToggled = !toggle.IsToggled;
            return true;
        }
        // A tap reaches the nearest element, itself or around it, that has a tap gesture.
        for (var element = target; element != null; element = element.Parent)
        {
            if (element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is { } tap)
            {
                typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!
                    .Invoke(tap, new object?[] { view, null });
                return true;
            }
        }
        return false;
    }

    private bool Pick(string text)
    {
        foreach (var list in Tree(FrontPage).OfType<ListView>())
        {
            if (Rows(list).FirstOrDefault(r => r.Text == text) is { Item: { } item })
            {
                list.SelectedItem = item;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Each item of the list with the text that its row template shows for it.
    /// </summary>
    private static IEnumerable<(object Item, string Text)> Rows(ListView list)
    {
        foreach (var item in list.ItemsSource ?? Array.Empty<object>())
        {
            var cell = (Cell)list.ItemTemplate.CreateContent();
            cell.BindingContext = item;
            var texts = Tree(cell).OfType<Label>().Select(l => l.Text);
            yield return (item, string.Join(" ", texts));
        }
    }

    /// <summary>
    /// The element and its visible descendants, in the order they are laid out.
    /// </summary>
    private static IEnumerable<Element> Tree(Element element)
    {
        if (element is VisualElement { IsVisible: false }) yield break;
        yield return element;
        // A list's rows are read from its template, item by item.
        if (element is ListView) yield break;
        var children = element is ViewCell cell ? new[] { cell.View } : ((IVisualTreeElement)element).GetVisualChildren();
        foreach (var child in children.OfType<Element>())
        {
            foreach (var descendant in Tree(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// Closes the window, so that its pages disappear and stop their polling, then stops the loop.
    /// </summary>
    public void Dispose()
    {
        _loop.Invoke(() => { ((IWindow)_window).Destroying(); return true; });
        _loop.Dispose();
    }

    /// <summary>
    /// Gives the Application and the Window the MauiContext that a platform would, so that
    /// animations run and Shell makes its pages through DI.
    /// </summary>
    private sealed class StandInHandler : ElementHandler<IElement, object>
    {
        public StandInHandler(IMauiContext context) : base(new PropertyMapper<IElement, StandInHandler>())
        {
            SetMauiContext(context);
        }

        protected override object CreatePlatformElement() => new();
    }
}
