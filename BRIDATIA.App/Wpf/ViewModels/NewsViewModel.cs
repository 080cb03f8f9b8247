/*
 * Builds the news card list for the current game by taking live feed items first and then up to 20
 * items from the remote client. Items are de-duplicated by Id, so a live item keeps its place over
 * a remote one with the same Id. Any exception from the remote fetch is swallowed, which leaves
 * the live items showing. The Open command passes a card's URL to MainViewModel.OpenUrl.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRIDATIA.Api;
using BRIDATIA.App.Services;

namespace BRIDATIA.App.ViewModels;

public sealed partial class NewsViewModel : PageViewModel
{
    private readonly INewsFeedClient       _news;
    private readonly LiveNewsFeed          _live;

    public NewsViewModel(AppState state, INewsFeedClient news, LiveNewsFeed live)
    {
        _news  = news;
        _live  = live;
        State  = state;
        Items  = new ObservableCollection<NewsCardViewModel>();
    }

    public AppState State { get; }
    public ObservableCollection<NewsCardViewModel> Items { get; }

    [ObservableProperty] private bool _isEmpty = true;

    public override async Task ActivateAsync()
    {
        await RunAsync(async () =>
        {
            Items.Clear();
            // Ordinal comparison is case-sensitive, so Ids "a1" and "A1" both produce cards.
            var seen = new HashSet<string>(StringComparer.Ordinal);

            foreach (var item in _live.For(State.CurrentGame))
            {
                if (!seen.Add(item.Id)) continue;
                Items.Add(new NewsCardViewModel(item));
            }

            try
            {
                foreach (var item in await _news.GetAsync(State.CurrentGame, 20))
                {
                    if (!seen.Add(item.Id)) continue;
                    Items.Add(new NewsCardViewModel(item));
                }
            }
            catch
            {
                // Remote feed is optional — the app still works without it.
            }

            // This is set after both sources, so a failed remote fetch with no live items still
            // shows the empty state.
            IsEmpty = Items.Count == 0;
        });
    }

    [RelayCommand]
    private void Open(NewsCardViewModel card)
    {
        MainViewModel.OpenUrl(card.Url);
    }
}
