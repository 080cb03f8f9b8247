using CommunityToolkit.Mvvm.ComponentModel;
using BRIDATIA.App.Services;
using BRIDATIA.Core.Models;

namespace BRIDATIA.App.ViewModels;

/// <summary>One news item with its thumbnail — fetched lazily once, through the
/// shared image cache.</summary>
public sealed class NewsCardViewModel : ObservableObject
{
    private object? _image;
    private bool _imageRequested;

    public NewsCardViewModel(NewsItem item) { Item = item; }

    public NewsItem Item { get; }
    public string Title => Item.Title;
    public string Summary => Item.Summary;
    public string Category => Item.Category.ToUpperInvariant();
    public string Author => Item.Author;
    public DateTimeOffset When => Item.PublishedAt;
    /// <summary>
    /// A default timestamp is treated as no publish date.
    /// </summary>
    public bool HasWhen => Item.PublishedAt != default;
    public bool HasImage => !string.IsNullOrEmpty(Item.ImageUrl);
    public string Url => Item.Url;

    /// <summary>The thumbnail, kicked off on first read. Stays null until it
    /// lands and the property notifies.</summary>
    public object? Image
    {
        get
        {
            // The flag is set before the load starts, so repeated binding reads fetch at most
            // once. Items without an image URL never fetch.
            if (!_imageRequested && HasImage)
            {
                _imageRequested = true;
                // The task is discarded, so the getter returns straight away and the first read
                // gives null.
                _ = LoadImageAsync();
            }
            return _image;
        }
    }

    private async Task LoadImageAsync()
    {
        var image = await NewsImageCache.GetAsync(Item.ImageUrl);
        // A null result leaves Image null with no notification. The flag stays set, so the fetch
        // is not retried.
        if (image == null) return;
        _image = image;
        OnPropertyChanged(nameof(Image));
    }
}
