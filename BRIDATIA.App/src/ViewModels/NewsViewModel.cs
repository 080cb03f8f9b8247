using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRIDATIA.Api;
using BRIDATIA.App.Services;

namespace BRIDATIA.App.ViewModels;

/// <summary>The patch-notes feed for the selected game — each card opens the item's own page.</summary>
public sealed partial class NewsViewModel : PageViewModel
{
    private readonly INewsFeedClient _news;
    private readonly LiveNewsFeed _live;

    public NewsViewModel(AppState state, INewsFeedClient news, LiveNewsFeed live)
    {
        _news = news;
        _live = live;
        State = state;
        Items = new ObservableCollection<NewsCardViewModel>();
    }

    public AppState State { get; }
    public ObservableCollection<NewsCardViewModel> Items { get; }

    [ObservableProperty] private bool _isEmpty;

    public override async Task ActivateAsync() => await RunAsync(async () =>
    {
        // Cleared on every activation so repeated visits don't stack duplicate cards.
        Items.Clear();

        // Ordinal Id matching; because live notes are added first, a live note wins over a feed
        // item with the same Id.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // Live notes first.
        foreach (var live in _live.For(State.CurrentGame))
            if (seen.Add(live.Id)) Items.Add(new NewsCardViewModel(live));

        // Then the aggregator feed, sans anything already shown live.
        try
        {
            var items = await _news.GetAsync(State.CurrentGame, 20);
            foreach (var item in items)
                if (seen.Add(item.Id)) Items.Add(new NewsCardViewModel(item));
        }
        catch
        {
            // Offline is fine — the live notes already on screen are worth showing.
        }

        // Empty only when no live notes exist and the feed returned nothing or failed.
        IsEmpty = Items.Count == 0;
    });

    [RelayCommand]
    private void Open(NewsCardViewModel card) => MainViewModel.OpenUrl(card.Url);
}
