/*
 * Holds observable sign-in and connectivity state, raising PropertyChanged only when a property's
 * value actually changes.
 */
using System.Runtime.CompilerServices;
using Lanvavia.App.Models;

namespace Lanvavia.App.Services;

public class AuthState : System.ComponentModel.INotifyPropertyChanged
{
    private bool _isSignedIn;
    private AuthUser? _currentUser;
    private bool _isOnline;

    public bool IsSignedIn
    {
        get => _isSignedIn;
        set { if (_isSignedIn != value) { _isSignedIn = value; OnPropertyChanged(); } }
    }

    public AuthUser? CurrentUser
    {
        get => _currentUser;
        // Assigning the user also sets IsSignedIn: a non-null user signs in, null signs out, and
        // that change notifies after CurrentUser's own event.
        set { if (_currentUser != value) { _currentUser = value; OnPropertyChanged(); IsSignedIn = _currentUser != null; } }
    }

    public bool IsOnline
    {
        get => _isOnline;
        set { if (_isOnline != value) { _isOnline = value; OnPropertyChanged(); } }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters pass no argument.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}
