/*
 * Cycles the page's two gradient stops through four colour pairs while the page is shown, fading
 * both stops together to the next pair over five seconds per step. A shared flag connects
 * OnAppearing, which starts the loop, with OnDisappearing, which clears it. Buttons either show a
 * loading overlay and move to the Home route, or open a contact page modally.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web;

namespace Lanvavia.App.Pages;

public partial class LandingPage : ContentPage
{
    private bool _isAnimating = false;

    public LandingPage()
    {
        InitializeComponent();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Hides an overlay that OnTrackTeamsClicked may have left visible before navigating away.
        LoadingOverlay.IsVisible = false; 

        _isAnimating = true;
        await AnimateBackground();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _isAnimating = false;
        // Ends the running fade now, so its loop stops before the page can appear again and start
        // a second loop that would abort this one's fades, and be aborted by it, without end.
        this.AbortAnimation("BackgroundGradientAnimation");
    }
    private async Task AnimateBackground()
    {
        var colors = new List<(Color start, Color end)>
        {
            (Color.FromArgb("#D4E157"), Color.FromArgb("#81C784")),
            (Color.FromArgb("#BA68C8"), Color.FromArgb("#F06292")),
            (Color.FromArgb("#4FC3F7"), Color.FromArgb("#4DD0E1")),
            (Color.FromArgb("#FFB74D"), Color.FromArgb("#FF8A65"))
        };

        int index = 0;

        // The flag is checked only between steps; OnDisappearing aborts the running fade, so the
        // loop ends as soon as the page disappears.
        while (_isAnimating)
        {
            var (startColor, endColor) = colors[index];
            // Wraps modulo the four pairs, so from the last pair (index 3) the fade goes back to
            // pair 0.
            index = (index + 1) % colors.Count;
            var (nextStartColor, nextEndColor) = colors[index];

            // Completed by Commit's finished callback, so each fade step starts only after the
            // previous one ends.
            var tcs = new TaskCompletionSource<bool>();

            var animStop1 = new Animation(v =>
            {
                Stop1.Color = LerpColor(startColor, nextStartColor, v);
            }, 0, 1);

            var animStop2 = new Animation(v =>
            {
                Stop2.Color = LerpColor(endColor, nextEndColor, v);
            }, 0, 1);

            var parentAnim = new Animation();
            parentAnim.Add(0, 1, animStop1);
            parentAnim.Add(0, 1, animStop2);

            // Uses a 16 ms frame rate, 5000 ms length and linear easing; the name must match the
            // one OnDisappearing aborts.
            parentAnim.Commit(this, "BackgroundGradientAnimation", 16, 5000, Easing.Linear, (v, c) => tcs.SetResult(true));

            await tcs.Task;
        }
    }
    /// <summary>
    /// Interpolates each channel linearly: t=0 gives from, t=1 gives to, and red 0.2 to 0.6 at
    /// t=0.5 gives 0.4.
    /// </summary>
    private Color LerpColor(Color from, Color to, double t)
    {
        return Color.FromRgba(
            from.Red + t * (to.Red - from.Red),
            from.Green + t * (to.Green - from.Green),
            from.Blue + t * (to.Blue - from.Blue),
            from.Alpha + t * (to.Alpha - from.Alpha)
        );
    }

    private async void OnTrackTeamsClicked(object sender, EventArgs e)
    {
        LoadingOverlay.IsVisible = true;

        // Gives the overlay a moment to appear before navigation begins.
        await Task.Delay(100);

        // The leading double slash makes this an absolute Shell route.
        await Shell.Current.GoToAsync("//Home");
    }

    private async void OnEnquireClicked(object sender, EventArgs e)
    {
        await Navigation.PushModalAsync(new ContactModalPage());
    }
}
