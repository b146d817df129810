/*
 * Modal contact page: the close button pops it off the modal navigation stack, and the WhatsApp
 * button opens a link, showing an alert if the launch throws.
 */
namespace Lanvavia.App.Pages;

public partial class ContactModalPage : ContentPage
{
    public ContactModalPage()
    {
        InitializeComponent();
    }

    private async void CloseButton_Clicked(object? sender, EventArgs e)
    {
        await Navigation.PopModalAsync();
    }

    private async void WhatsApp_Clicked(object? sender, EventArgs e)
    {
        try
        {
            await Browser.Default.OpenAsync("https://wa.me/27000000000", BrowserLaunchMode.SystemPreferred);
        }
        catch (Exception)
        {
            await DisplayAlert("Error", "Could not open WhatsApp.", "OK");
        }
    }
}
