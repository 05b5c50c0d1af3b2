/*
 * Holds the dashboard's three headline totals as formatted strings, which Update recomputes from a
 * list of daily aggregates and publishes through change notifications.
 */
using KeyPulse.App.Mvvm;
using KeyPulse.Core.Statistics;

namespace KeyPulse.App.ViewModels;

public sealed class DashboardViewModel : ObservableObject
{
    private string keys = "0";
    private string clicks = "0";
    private string distance = "0";

    public string Keys { get => keys; private set => Set(ref keys, value); }
    public string Clicks { get => clicks; private set => Set(ref clicks, value); }
    public string Distance { get => distance; private set => Set(ref distance, value); }
    /// <summary>
    /// Computed from the current day on each read, with no change notification.
    /// </summary>
    public string DateLabel => DateTime.Today.ToString("dddd, MMMM d");

    public void Update(IReadOnlyList<DailyAggregate> rows)
    {
        Keys = rows.Sum(x => x.KeyPresses).ToString("N0");
        // Clicks add left, right and middle counts, so rows of 3+1+0 and 2+0+1 give "7".
        Clicks = rows.Sum(x => x.LeftClicks + x.RightClicks + x.MiddleClicks).ToString("N0");
        Distance = rows.Sum(x => x.DistancePixels).ToString("N0");
    }
}
