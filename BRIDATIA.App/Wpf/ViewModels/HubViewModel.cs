/*
 * Backs the launch page: a time-of-day greeting for the linked account and up to 12 news cards
 * from the feed client, each wrapped in a NewsCardViewModel. Greeting is computed on every read
 * from the clock and the account, so each activation raises a change notification for it before
 * reloading the news.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRIDATIA.Api;
using BRIDATIA.App.Services;
using BRIDATIA.Core.Models;

namespace BRIDATIA.App.ViewModels;

// Launch page: greeting plus the latest news cards.
public sealed partial class HubViewModel : PageViewModel
{
    private readonly AuthState auth;
    private readonly INewsFeedClient news;

    public HubViewModel(AuthState auth, INewsFeedClient news)
    {
        this.auth = auth;
        this.news = news;
        News = new ObservableCollection<NewsCardViewModel>();
    }

    public ObservableCollection<NewsCardViewModel> News { get; }

    [ObservableProperty] private bool _hasNews;

    public string Greeting
    {
        get
        {
            var name = auth.Account?.DisplayName;
            // Hours map as 0–4 "Up late", 5–11 morning, 12–17 afternoon and 18–23 evening. For
            // example, 17:30 gives "Good afternoon".
            var salutation = DateTime.Now.Hour switch { < 5 => "Up late", < 12 => "Good morning", < 18 => "Good afternoon", _ => "Good evening" };
            // A missing name, or the placeholder "Linked account", drops the name, giving for
            // example "Good evening!".
            return string.IsNullOrEmpty(name) || name == "Linked account" ? $"{salutation}!" : $"{salutation}, {name}!";
        }
    }

    public override async Task ActivateAsync()
    {
        await RunAsync(async () =>
        {
            OnPropertyChanged(nameof(Greeting));
            try
            {
                var items = await news.GetAsync(limit: 12);
                // The old cards are cleared only after the fetch returns, so if the call throws,
                // the cards already shown stay.
                News.Clear();
                foreach (var item in items) News.Add(new NewsCardViewModel(item));
            }
            catch
            {
                // No news is fine.
            }
            // HasNews follows whatever cards remain, including ones kept from an earlier load
            // after a failure.
            HasNews = News.Count > 0;
        });
    }

    [RelayCommand]
    private void OpenArticle(NewsCardViewModel card) => MainViewModel.OpenUrl(card.Url);
}

// News card: headline, blurb, category pill, author and date.
public sealed class NewsCardViewModel(NewsItem item)
{
    public NewsItem Item { get; } = item;
    public string Title => Item.Title;
    public string Summary => Item.Summary;
    /// <summary>
    /// The category is upper-cased with the invariant culture, so the pill text doesn't depend on
    /// the user's locale.
    /// </summary>
    public string Category => Item.Category.ToUpperInvariant();
    public string? Author => Item.Author;
    public DateTimeOffset When => Item.PublishedAt;
    /// <summary>
    /// A default PublishedAt counts as having no date.
    /// </summary>
    public bool HasWhen => Item.PublishedAt != default;
    public string? ImageUrl => Item.ImageUrl;
    public bool HasImage => !string.IsNullOrEmpty(Item.ImageUrl);
    public string Url => Item.Url;
}
