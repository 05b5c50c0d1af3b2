using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using KeyPulse.Core.Statistics;

namespace KeyPulse.Infrastructure.DataStorage;

public static class StatisticsExport
{
    public static string Json(IReadOnlyList<ActivitySnapshot> snapshots,IReadOnlyList<GameResult> games)=>JsonSerializer.Serialize(new{schema=1,snapshots,games},new JsonSerializerOptions{WriteIndented=true});
    public static string Csv(IReadOnlyList<ActivitySnapshot> snapshots)
    {
        var b=new StringBuilder("day,profile,key_presses,left_clicks,right_clicks,middle_clicks,double_clicks,distance_pixels,scroll_notches,active_seconds,idle_seconds\r\n");
        // Sessions of the same day and profile collapse into one row, and rows are ordered by day
        // only.
        foreach(var g in snapshots.GroupBy(x=>(x.Day,x.Profile)).OrderBy(x=>x.Key.Day))
        {
            var t=new ActivityTotals();foreach(var x in g)t.Add(x.Totals);
            b.Append(g.Key.Day.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture)).Append(',').Append(Escape(g.Key.Profile)).Append(',');
            b.AppendJoin(',',new[]{t.Keys,t.Left,t.Right,t.Middle,t.DoubleClicks,t.Pixels,t.Scroll,t.ActiveSeconds,t.IdleSeconds}.Select(x=>x.ToString("R",CultureInfo.InvariantCulture)));
            b.Append("\r\n");
        }
        return b.ToString();
    }
    /// <summary>
    /// A leading =, +, -, @, tab or CR gets an apostrophe so spreadsheets read the cell as text.
    /// Quotes are doubled, so a"b becomes "a""b".
    /// </summary>
    private static string Escape(string value){if(value.Length>0&&"=+-@\t\r".Contains(value[0]))value="'"+value;return"\""+value.Replace("\"","\"\"")+"\"";}
}
