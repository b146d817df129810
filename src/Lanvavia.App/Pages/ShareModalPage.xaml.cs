/*
 * Shows a modal page that offers one team's live-tracking link to copy or share. The constructor
 * stores the team name and link and shows them; each button handler then reuses the stored values,
 * copying the raw link to the clipboard or building a web share address and opening it in the
 * system browser.
 */
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace Lanvavia.App.Pages;

public partial class ShareModalPage : ContentPage
{
    private readonly string _shareUrl;
    private readonly string _teamName;

    public ShareModalPage(string teamName, string shareUrl)
    {
        // Must run before the next lines, since it creates the named controls they set.
        InitializeComponent();
        _teamName = teamName;
        _shareUrl = shareUrl;
        
        DescriptionLabel.Text = $"Share this link to let others track {teamName} live!";
        LinkEntry.Text = shareUrl;
    }

    private async void CloseButton_Clicked(object? sender, EventArgs e)
    {
        await Navigation.PopModalAsync();
    }

    private async void CopyButton_Clicked(object? sender, EventArgs e)
    {
        await Clipboard.Default.SetTextAsync(_shareUrl);
        await DisplayAlert("Copied", "Link copied to clipboard!", "OK");
    }

    private async void WhatsApp_Clicked(object? sender, EventArgs e)
    {
        var text = Uri.EscapeDataString($"Track {_teamName} live here: {_shareUrl}");
        await Browser.Default.OpenAsync($"https://wa.me/?text={text}", BrowserLaunchMode.SystemPreferred);
    }

    private async void Facebook_Clicked(object? sender, EventArgs e)
    {
        var url = Uri.EscapeDataString(_shareUrl);
        await Browser.Default.OpenAsync($"https://www.facebook.com/sharer/sharer.php?u={url}", BrowserLaunchMode.SystemPreferred);
    }

    private async void Twitter_Clicked(object? sender, EventArgs e)
    {
        var text = Uri.EscapeDataString($"Track {_teamName} live!");
        var url = Uri.EscapeDataString(_shareUrl);
        // Text and link are escaped separately so the ampersand between the two query parameters
        // stays the only unescaped one; a team named A&B becomes A%26B.
        await Browser.Default.OpenAsync($"https://twitter.com/intent/tweet?text={text}&url={url}", BrowserLaunchMode.SystemPreferred);
    }
}
