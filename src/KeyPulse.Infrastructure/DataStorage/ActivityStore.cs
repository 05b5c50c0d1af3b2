using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Text.Json;
using KeyPulse.Core.Statistics;

namespace KeyPulse.Infrastructure.DataStorage;public sealed class ActivityStore{private readonly string path;private readonly SemaphoreSlim gate=new(1,1);public ActivityStore(string path){this.path=path;}
/// <summary>
/// Calls are serialized by the gate, and each one opens its own unpooled connection on the thread
/// pool, so the file is closed again when the call returns.
/// </summary>
private async Task<T> Run<T>(Func<SqliteConnection,T> action){await gate.WaitAsync();try{return await Task.Run(()=>{var b=new SqliteConnectionStringBuilder{DataSource=path,Pooling=false};using var c=new SqliteConnection(b.ToString());c.Open();return action(c);});}finally{gate.Release();}}
/// <summary>
/// The version row is inserted only into an empty table, so repeated initialization keeps a single
/// row.
/// </summary>
public Task InitializeAsync()=>Run(c=>{using var cmd=c.CreateCommand();cmd.CommandText="CREATE TABLE IF NOT EXISTS analytics_schema(version INTEGER NOT NULL);\nINSERT INTO analytics_schema SELECT 1 WHERE NOT EXISTS(SELECT 1 FROM analytics_schema);";cmd.ExecuteNonQuery();
// Any version other than 1 stops here, before the data tables are created.
cmd.CommandText="SELECT version FROM analytics_schema";if(Convert.ToInt32(cmd.ExecuteScalar())!=1)throw new InvalidDataException("Unsupported analytics schema version.");
cmd.CommandText="CREATE TABLE IF NOT EXISTS activity_snapshots(session TEXT NOT NULL,day TEXT NOT NULL,profile TEXT NOT NULL,revision INTEGER NOT NULL,payload TEXT NOT NULL,PRIMARY KEY(session,day,profile));\nCREATE INDEX IF NOT EXISTS activity_day ON activity_snapshots(day);\nCREATE TABLE IF NOT EXISTS arcade_results(id TEXT PRIMARY KEY,day TEXT NOT NULL,game TEXT NOT NULL,payload TEXT NOT NULL);";cmd.ExecuteNonQuery();return true;});
/// <summary>
/// A stored snapshot is replaced only by a higher revision, so stale or repeated saves never roll
/// data back. The whole list commits, or none of it does.
/// </summary>
public Task SaveAsync(IReadOnlyList<ActivitySnapshot> snapshots)=>Run(c=>{using var t=c.BeginTransaction();foreach(var s in snapshots){using var cmd=c.CreateCommand();cmd.Transaction=t;cmd.CommandText="INSERT INTO activity_snapshots VALUES($s,$d,$p,$r,$j) ON CONFLICT(session,day,profile) DO UPDATE SET revision=excluded.revision,payload=excluded.payload WHERE excluded.revision>activity_snapshots.revision";cmd.Parameters.AddWithValue("$s",s.Session);cmd.Parameters.AddWithValue("$d",s.Day.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture));cmd.Parameters.AddWithValue("$p",s.Profile);cmd.Parameters.AddWithValue("$r",s.Revision);cmd.Parameters.AddWithValue("$j",JsonSerializer.Serialize(s.Totals));cmd.ExecuteNonQuery();}t.Commit();return true;});
/// <summary>
/// BETWEEN includes both ends. Comparing the day text works because yyyy-MM-dd sorts in date order.
/// </summary>
public Task<IReadOnlyList<ActivitySnapshot>> ReadAsync(DateOnly from,DateOnly to)=>Run(c=>{using var cmd=c.CreateCommand();cmd.CommandText="SELECT session,day,profile,revision,payload FROM activity_snapshots WHERE day BETWEEN $f AND $t";cmd.Parameters.AddWithValue("$f",from.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture));cmd.Parameters.AddWithValue("$t",to.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture));using var r=cmd.ExecuteReader();var list=new List<ActivitySnapshot>();while(r.Read())list.Add(new(r.GetString(0),DateOnly.ParseExact(r.GetString(1),"yyyy-MM-dd",CultureInfo.InvariantCulture),r.GetString(2),r.GetInt64(3),JsonSerializer.Deserialize<ActivityTotals>(r.GetString(4))??new()));return (IReadOnlyList<ActivitySnapshot>)list;});
/// <summary>
/// A result whose id already exists is dropped, and the first one stays.
/// </summary>
public Task SaveGameAsync(GameResult result)=>Run(c=>{using var cmd=c.CreateCommand();cmd.CommandText="INSERT OR IGNORE INTO arcade_results VALUES($i,$d,$g,$j)";cmd.Parameters.AddWithValue("$i",result.Id);cmd.Parameters.AddWithValue("$d",result.Day.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture));cmd.Parameters.AddWithValue("$g",result.Game);cmd.Parameters.AddWithValue("$j",JsonSerializer.Serialize(result));cmd.ExecuteNonQuery();return true;});
public Task<IReadOnlyList<GameResult>> GamesAsync()=>Run(c=>{using var cmd=c.CreateCommand();cmd.CommandText="SELECT payload FROM arcade_results ORDER BY day DESC,rowid DESC";using var r=cmd.ExecuteReader();var list=new List<GameResult>();while(r.Read())if(JsonSerializer.Deserialize<GameResult>(r.GetString(0)) is{}g)list.Add(g);return (IReadOnlyList<GameResult>)list;});
/// <summary>
/// Rows strictly before the cutoff are deleted, and the cutoff day is kept.
/// </summary>
public Task MaintainAsync(DateOnly cutoff)=>Run(c=>{using var t=c.BeginTransaction();using var cmd=c.CreateCommand();cmd.Transaction=t;cmd.CommandText="DELETE FROM activity_snapshots WHERE day<$d; DELETE FROM arcade_results WHERE day<$d; DELETE FROM daily_activity WHERE day<$d;";cmd.Parameters.AddWithValue("$d",cutoff.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture));cmd.ExecuteNonQuery();t.Commit();using var m=c.CreateCommand();m.CommandText="PRAGMA optimize; PRAGMA wal_checkpoint(TRUNCATE);";m.ExecuteNonQuery();return true;});
/// <summary>
/// VACUUM cannot run inside a transaction, so it follows the commit.
/// </summary>
public Task ClearAsync()=>Run(c=>{using var t=c.BeginTransaction();using var cmd=c.CreateCommand();cmd.Transaction=t;cmd.CommandText="DELETE FROM activity_snapshots; DELETE FROM arcade_results; DELETE FROM daily_activity;";cmd.ExecuteNonQuery();t.Commit();using var cp=c.CreateCommand();cp.CommandText="VACUUM; PRAGMA wal_checkpoint(TRUNCATE);";cp.ExecuteNonQuery();return true;});
/// <summary>
/// Only the first row is returned: "ok" when no problem is found, otherwise the first problem
/// reported.
/// </summary>
public Task<string> IntegrityAsync()=>Run(c=>{using var cmd=c.CreateCommand();cmd.CommandText="PRAGMA quick_check";return Convert.ToString(cmd.ExecuteScalar())??"unknown";});}
