/*
 * Sends analytics to Firebase Analytics for the shared IAnalyticsService calls. Each string
 * parameter map is converted into the Bundle the Android SDK takes.
 */
using Android.App;
using Android.Content;
using Android.Gms.Extensions;
using Android.OS;
using Firebase.Analytics;
using System.Collections.Generic;
using AndroidApp = Android.App.Application;
using Lanvavia.App.Services;

namespace Lanvavia.App.Droid.Services;

public class FirebaseAnalyticsService : IAnalyticsService
{
    private readonly FirebaseAnalytics _firebaseAnalytics;

    public FirebaseAnalyticsService()
    {
        _firebaseAnalytics = FirebaseAnalytics.GetInstance(AndroidApp.Context);
    }

    public void LogEvent(string eventId, IDictionary<string, string>? parameters = null)
    {
        var bundle = new Bundle();
        // Null parameters log the event with an empty bundle. Every value is stored as a string.
        if (parameters != null)
        {
            foreach (var param in parameters)
            {
                bundle.PutString(param.Key, param.Value);
            }
        }
        _firebaseAnalytics.LogEvent(eventId, bundle);
    }

    public void LogScreen(string screenName)
    {
        var bundle = new Bundle();
        bundle.PutString(FirebaseAnalytics.Param.ScreenName, screenName);
        // The screen name also serves as the screen class, and the pair is logged as Firebase's
        // screen view event.
        bundle.PutString(FirebaseAnalytics.Param.ScreenClass, screenName);
        _firebaseAnalytics.LogEvent(FirebaseAnalytics.Event.ScreenView, bundle);
    }
}
