/*
 * Signs the user in with Google and keeps the result. SignInAsync starts Google's sign-in activity
 * and waits on a static TaskCompletionSource, which MainActivity completes through
 * OnGoogleSignInResult. The ID token is then exchanged with the API for an AuthUser, which goes
 * into the shared AuthState and into SecureStorage as JSON. The constructor reloads that JSON, and
 * SignOutAsync clears both the state and the storage.
 */
using System;
using System.Threading.Tasks;
using Lanvavia.App.Models;
using Lanvavia.App.Services;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Authentication;
using System.Text.Json;

using Android.App;
using Android.Content;
using Android.Gms.Common;
using Android.Gms.Common.Apis;
using Android.Gms.Auth.Api.SignIn;
using Android.Widget;
using Microsoft.Maui.ApplicationModel;

namespace Lanvavia.App.Droid.Services;

public class AndroidAuthService : IAuthService
{
    private readonly AuthState _authState;
    private readonly IApiClient _apiClient;
    
    // Keys for SecureStorage
    private const string STORAGE_KEY = "auth_user";

    public const int RC_SIGN_IN = 9001;
    /// <summary>
    /// This is static because MainActivity completes it without an instance. Each SignInAsync
    /// replaces it, so a result reaches only the latest attempt.
    /// </summary>
    public static TaskCompletionSource<GoogleSignInAccount?>? _loginTcs;
    
    public AndroidAuthService(AuthState authState, IApiClient apiClient)
    {
        _authState = authState;
        _apiClient = apiClient;
        // Initialize is not awaited, so the constructor returns while the stored user may still be
        // loading.
        Initialize();
    }

    private async void Initialize()
    {
        // Check local storage for persisted user
        try 
        {
            var jsonUser = await SecureStorage.GetAsync(STORAGE_KEY);
            if (!string.IsNullOrEmpty(jsonUser))
            {
                // JSON that cannot be read throws and is swallowed below, which leaves the user
                // signed out.
                var user = JsonSerializer.Deserialize<AuthUser>(jsonUser);
                if (user != null)
                {
                    _authState.CurrentUser = user;
                }
            }
        }
        catch (Exception)
        {
            // Ignore initialization errors
        }
    }

    public bool IsSignedIn => _authState.IsSignedIn;
    public AuthUser? CurrentUser => _authState.CurrentUser;

    public async Task<bool> SignInAsync()
    {
        try
        {
            _loginTcs = new TaskCompletionSource<GoogleSignInAccount?>();

            // Web Client ID
            string serverClientId = "YOUR_WEB_CLIENT_ID.apps.googleusercontent.com";
            
            var gso = new GoogleSignInOptions.Builder(GoogleSignInOptions.DefaultSignIn)
                .RequestIdToken(serverClientId)
                .RequestEmail()
                .Build();
                
            var signInIntent = GoogleSignIn.GetClient(Platform.CurrentActivity!, gso).SignInIntent;
            Platform.CurrentActivity!.StartActivityForResult(signInIntent, RC_SIGN_IN);
            
            // Waits until OnGoogleSignInResult supplies the account, or null on failure.
            var googleAccount = await _loginTcs.Task;
            
            if (googleAccount == null)
            {
                 return false;
            }

            // Call Website API
            AuthUser authUser;
            try 
            {
                authUser = await _apiClient.PostAsync<AuthUser>("/api/auth/google", new { idToken = googleAccount.IdToken });
                // Reading TeamName throws if the response came back null, which turns an empty
                // reply into a failed sign-in.
                _ = authUser.TeamName;
            }
            catch (Exception ex)
            {
                var message = ex.Message;
                // A 404 is recognised only by text in the exception message.
                if (message.Contains("404") || message.Contains("Not Found") || message.Contains("NotFound"))
                {
                    throw new Exception("Member not found");
                }
                throw;
            }

            _authState.CurrentUser = authUser;
            await PersistUserAsync(authUser);
            
            return true;
        }
        catch (Exception)
        {
             // Every failure ends here as false, including the exceptions thrown or rethrown
             // above. Setting null also completes a source left pending by an early throw.
             _loginTcs?.TrySetResult(null);
             
             return false;
        }
    }

    public static void OnGoogleSignInResult(Intent? data)
    {
        try 
        {
            var task = GoogleSignIn.GetSignedInAccountFromIntent(data);
            // Reading Result throws if Google reported a failure, and the catch turns that into a
            // null account.
            var account = task.Result as GoogleSignInAccount;
            _loginTcs?.TrySetResult(account);
        }
        catch (Exception ex)
        {
             string errorMessage = "Google Signin Error: " + ex.Message;
             string statusCode = "";
             
             if (ex is AggregateException ae)
             {
                 if (ae.InnerException != null)
                 {
                     errorMessage += " | Inner: " + ae.InnerException.Message;
                     if (ae.InnerException is ApiException apiEx)
                     {
                         statusCode = apiEx.StatusCode.ToString();
                         // The toast shows only this status code. It stays blank unless the inner
                         // exception is an ApiException.
                         errorMessage += " | StatusCode: " + statusCode;
                     }
                 }
             }
             
             // Show on UI
             MainThread.BeginInvokeOnMainThread(() => 
             {
                 Toast.MakeText(Platform.CurrentActivity, "Login Failed: " + statusCode + " (See Log)", ToastLength.Long)?.Show();
             });

             _loginTcs?.TrySetResult(null);
        }
    }

    public async Task SignOutAsync()
    {
        _authState.CurrentUser = null;
        _authState.IsOnline = false;
        // Removing the stored JSON keeps the next start from restoring this user.
        SecureStorage.Remove(STORAGE_KEY);
         try {
            var gso = new GoogleSignInOptions.Builder(GoogleSignInOptions.DefaultSignIn).Build();
            // Errors from Google's sign-out are ignored, because local state is already cleared.
            await GoogleSignIn.GetClient(Platform.CurrentActivity!, gso!).SignOutAsync();
        } catch {}
        await Task.CompletedTask;
    }

    private async Task PersistUserAsync(AuthUser user)
    {
        // Persist to SecureStorage
        var json = JsonSerializer.Serialize(user);
        await SecureStorage.SetAsync(STORAGE_KEY, json);
    }
}
