// Stand-in for the phone's own services that the shared app calls through MAUI Essentials:
// preferences kept in memory, and a clipboard, a browser and a display that print what they get.
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace PhoneHost;

public sealed class Device : IPreferences, IClipboard, IBrowser, IDeviceDisplay
{
    private readonly ConcurrentDictionary<string, object?> _preferences = new();
    private string? _clipboard;

    /// <summary>
    /// Essentials has no public way to set these on a platform it does not know, so the internal
    /// SetDefault and SetCurrent hooks are called.
    /// </summary>
    public void Install()
    {
        Hook(typeof(Preferences), "SetDefault", this);
        Hook(typeof(Clipboard), "SetDefault", this);
        Hook(typeof(Browser), "SetDefault", this);
        Hook(typeof(DeviceDisplay), "SetCurrent", this);
    }

    private static void Hook(Type type, string method, object implementation)
        => type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, new[] { implementation });

    public bool ContainsKey(string key, string? sharedName = null) => _preferences.ContainsKey(key);

    public void Remove(string key, string? sharedName = null) => _preferences.TryRemove(key, out _);

    public void Clear(string? sharedName = null) => _preferences.Clear();

    public void Set<T>(string key, T value, string? sharedName = null) => _preferences[key] = value;

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
        => _preferences.TryGetValue(key, out var value) && value is T typed ? typed : defaultValue;

    public bool HasText => _clipboard != null;

    public Task SetTextAsync(string? text)
    {
        _clipboard = text;
        Console.WriteLine($"clipboard: {text}");
        ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public Task<string?> GetTextAsync() => Task.FromResult(_clipboard);

    public event EventHandler<EventArgs>? ClipboardContentChanged;

    public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options)
    {
        Console.WriteLine($"browser: {uri.AbsoluteUri}");
        return Task.FromResult(true);
    }

    public bool KeepScreenOn { get; set; }

    public DisplayInfo MainDisplayInfo { get; } = new(1080, 2400, 3, DisplayOrientation.Portrait, DisplayRotation.Rotation0);

    public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged { add { } remove { } }
}
