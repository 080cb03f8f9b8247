/*
 * Lists the app's sections as the values of one enum.
 */
namespace BRIDATIA.App.ViewModels;

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

public enum AppSection { Hub, Home, Collection, Decks, Packs, Matches, News, Addons }
