/*
 * Backs the hub page. It holds a greeting computed fresh on each read of Greeting, and up to
 * twelve articles from all games, fetched with a null game id on every activation. Activation
 * raises PropertyChanged for Greeting so the time of day is re-evaluated.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRIDATIA.App.Services;
using BRIDATIA.Api;

namespace BRIDATIA.App.ViewModels;

/// <summary>
/// The IxneLor hub — a greeting and the latest articles across all games.
/// </summary>
public sealed partial class HubViewModel : PageViewModel
{
    public HubViewModel(AuthState auth, INewsFeedClient news)
    {
        _auth = auth;
        _news = news;
    }

    private readonly AuthState _auth;
    private readonly INewsFeedClient _news;

    public ObservableCollection<NewsCardViewModel> News { get; } = new();

    [ObservableProperty] private bool _hasNews;

    /// <summary>Time-of-day greeting, personal once the account has a display name.</summary>
    public string Greeting
    {
        get
        {
            var name = _auth.Account?.DisplayName;
            var hour = DateTime.Now.Hour;
            // Hours 0–4 give "Up late", 5–11 "Good morning", 12–17 "Good afternoon", and 18 onward
            // "Good evening". For example, 17:59 is afternoon and 18:00 is evening.
            var timeOfDay = hour < 5 ? "Up late" : hour < 12 ? "Good morning" : hour < 18 ? "Good afternoon" : "Good evening";
            // The name "Linked account" is treated like a missing name, so it gives the impersonal
            // greeting.
            return !string.IsNullOrEmpty(name) && name != "Linked account"
                ? $"{timeOfDay}, {name}!"
                : $"{timeOfDay}!";
        }
    }

    public override Task ActivateAsync() => RunAsync(async () =>
    {
        OnPropertyChanged(nameof(Greeting));
        try
        {
            var articles = await _news.GetAsync(null, 12);
            News.Clear();
            foreach (var a in articles) News.Add(new NewsCardViewModel(a));
        }
        catch
        {
            // the feed failing isn't shown as an error
        }
        HasNews = News.Count > 0;
    });

    [RelayCommand]
    private void OpenArticle(NewsCardViewModel card) => MainViewModel.OpenUrl(card.Url);
}
