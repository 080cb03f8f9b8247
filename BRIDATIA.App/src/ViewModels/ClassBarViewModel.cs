using CommunityToolkit.Mvvm.ComponentModel;
using BRIDATIA.Core.Models;
using BRIDATIA.Games.Hearthstone;

namespace BRIDATIA.App.ViewModels;

/// <summary>Collected cards for one Hearthstone class.</summary>
public sealed class ClassBarViewModel
{
    public ClassBarViewModel(string classId, int owned, int total)
    {
        ClassId = classId;
        ClassLabel = HearthstoneClasses.Display(classId);
        Owned = owned;
        Total = total;
    }

    public string ClassId { get; }
    public string ClassLabel { get; }
    public int Owned { get; }
    /// <summary>
    /// Percent returns 0 when Total is 0 instead of dividing by zero. For example, 45 of 180 owned
    /// gives 25.
    /// </summary>
    public int Total { get; }
    /// <summary>0..100 — the progress surface for the ring and bar.</summary>
    public double Percent => Total != 0 ? (double)Owned / Total * 100 : 0;
    public string CountText => $"{Owned} / {Total}";
}
