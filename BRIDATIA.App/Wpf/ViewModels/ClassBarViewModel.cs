/*
 * Holds one class's owned and total card counts plus its display label, and derives the bar's
 * percentage and count text.
 */
using BRIDATIA.Games.Hearthstone;

namespace BRIDATIA.App.ViewModels;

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
    public int Total { get; }

    /// <summary>
    /// A zero Total yields 0 rather than dividing by zero; for example, 30 owned of 120 gives 25.
    /// </summary>
    public double Percent => Total == 0 ? 0 : (double)Owned / Total * 100;
    public string CountText => $"{Owned} / {Total}";
}
