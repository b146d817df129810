/*
 * Builds a modal list of online teams entirely in code and hands the chosen team back through a
 * callback. The constructor binds the list to the observable Teams collection, then starts an
 * asynchronous load that fills that collection while the page is already shown, so rows appear as
 * they are added. Picking a row calls the callback first and then closes the modal.
 */
using System;
using System.Collections.ObjectModel;
using Lanvavia.App.Models;
using Lanvavia.App.Services;
using Microsoft.Maui.Controls;

namespace Lanvavia.App.Pages;

public partial class TeamSelectionPage : ContentPage
{
    private readonly ITeamService _teamService;
    private readonly Action<TeamSummary> _onTeamSelected;
    private ActivityIndicator _loadingIndicator;

    public ObservableCollection<TeamSummary> Teams { get; set; } = new();

    public TeamSelectionPage(ITeamService teamService, Action<TeamSummary> onTeamSelected)
    {
        _teamService = teamService;
        _onTeamSelected = onTeamSelected;
        
        Title = "Select a Team";
        BackgroundColor = Color.FromRgb(255, 45, 178);

        var listView = new ListView
        {
            ItemsSource = Teams,
            ItemTemplate = new DataTemplate(() =>
            {
                var label = new Label
                {
                    FontSize = 18,
                    TextColor = Colors.Black,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Fill,
                    HorizontalTextAlignment = TextAlignment.Center,
                    Padding = 15
                };
                // Each row shows the TeamName property of its TeamSummary item.
                label.SetBinding(Label.TextProperty, "TeamName");
                return new ViewCell { View = label };
            }),
            BackgroundColor = Colors.White,
            HasUnevenRows = true
        };

        listView.ItemSelected += (s, e) =>
        {
            if (e.SelectedItem is TeamSummary team)
            {
                _onTeamSelected?.Invoke(team);
                Navigation.PopModalAsync();
            }
            // Clearing the selection raises ItemSelected again with a null item, which the type
            // check above skips.
            listView.SelectedItem = null;
        };

        _loadingIndicator = new ActivityIndicator { IsRunning = true, Color = Colors.White };
        
        Content = new StackLayout
        {
            Children = {
                new Label { Text = "Online Teams", FontSize = 24, TextColor = Colors.White, HorizontalOptions = LayoutOptions.Center, Margin = 20 },
                _loadingIndicator,
                listView
            }
        };

        // The constructor cannot await, so the load goes on after it returns; LoadTeams handles
        // its own failures.
        LoadTeams();
    }

    private async void LoadTeams()
    {
        try
        {
            var teams = await _teamService.GetOnlineTeamsAsync();
            foreach (var t in teams)
            {
                Teams.Add(t);
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", "Failed to load teams: " + ex.Message, "OK");
        }
        finally
        {
            // Runs on success and failure alike; the zero height keeps the hidden indicator from
            // leaving a gap above the list.
            _loadingIndicator.IsVisible = false;
            _loadingIndicator.HeightRequest = 0;
        }
    }
}
