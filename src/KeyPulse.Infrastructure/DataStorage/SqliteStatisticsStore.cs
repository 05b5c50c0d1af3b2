using System.Data;
using System.IO;
using Microsoft.Data.Sqlite;
using KeyPulse.Core.Statistics;

namespace KeyPulse.Infrastructure.DataStorage;

/// <summary>Single-writer Sqlite aggregate database with per-profile daily sums.</summary>
public sealed class SqliteStatisticsStore : IStatisticsStore
{
    private readonly string path;
    private readonly SemaphoreSlim gate=new(1,1);
    public SqliteStatisticsStore(string path)=>this.path=path;

    /// <summary>
    /// Without pooling, every operation opens and closes the file. ReadWriteCreate creates the file
    /// on first use.
    /// </summary>
    private string ConnectionString=>new SqliteConnectionStringBuilder
    { DataSource=path, Mode=SqliteOpenMode.ReadWriteCreate, Pooling=false }.ToString();

    private async Task<T> ExecuteAsync<T>(Func<SqliteConnection,T> work,CancellationToken ct)
    {
        // This is awaited outside the try, so a cancelled wait never releases a slot it did not
        // take.
        await gate.WaitAsync(ct);
        try
        {
            return await Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                using var connection=new SqliteConnection(ConnectionString);
                connection.Open(); return work(connection);
            },ct);
        }finally{gate.Release();}
    }
    public Task InitializeAsync(CancellationToken cancellationToken=default)=>ExecuteAsync(connection=>
    {
        using var command=connection.CreateCommand();
        command.CommandText="PRAGMA user_version;";
        // user_version is 0 for a new file and 1 after migration. A higher value stops here,
        // before anything is changed.
        if(Convert.ToInt32(command.ExecuteScalar())>1)throw new InvalidDataException("This database requires a newer KeyPulse version.");
        // The journal mode cannot change inside a transaction, so it is set before the migration
        // begins.
        command.CommandText="PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;";
        command.ExecuteNonQuery();
        // The table and user_version commit together, so a failed migration leaves version 0 and
        // the next start runs it again.
        using var migration=connection.BeginTransaction();
        command.Transaction=migration;
        command.CommandText="""
CREATE TABLE IF NOT EXISTS daily_activity (
  day TEXT NOT NULL, profile TEXT NOT NULL,
  key_presses INTEGER NOT NULL CHECK(key_presses >= 0),
  left_clicks INTEGER NOT NULL CHECK(left_clicks >= 0),
  right_clicks INTEGER NOT NULL CHECK(right_clicks >= 0),
  middle_clicks INTEGER NOT NULL CHECK(middle_clicks >= 0),
  distance_pixels REAL NOT NULL CHECK(distance_pixels >= 0),
  scroll_steps INTEGER NOT NULL CHECK(scroll_steps >= 0),
  active_seconds REAL NOT NULL CHECK(active_seconds >= 0),
  PRIMARY KEY(day, profile));
PRAGMA user_version=1;
""";command.ExecuteNonQuery();migration.Commit();return true;},cancellationToken);

    public Task AddBatchAsync(IReadOnlyList<DailyAggregate> batch,CancellationToken cancellationToken=default)
    {
        // The batch is copied once, so validation and writing see the same items even if the
        // caller's list changes.
        var snapshot=batch.ToArray();
        // One bad entry rejects the whole batch before any transaction starts.
        foreach(var a in snapshot)if(string.IsNullOrWhiteSpace(a.Profile)||a.KeyPresses<0||a.LeftClicks<0||a.RightClicks<0||a.MiddleClicks<0||a.ScrollSteps<0||!double.IsFinite(a.DistancePixels)||a.DistancePixels<0||!double.IsFinite(a.ActiveSeconds)||a.ActiveSeconds<0)throw new ArgumentException("Aggregates must have a profile and finite nonnegative values.",nameof(batch));
        return ExecuteAsync(connection=>
        {
        // Cancellation between rows throws before Commit, and disposing the transaction rolls it
        // back, so a batch is never stored in part.
        using var transaction=connection.BeginTransaction();
        foreach(var a in snapshot)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var command=connection.CreateCommand();
            command.Transaction=transaction;
            // Conflicts add to the stored sums rather than replace them. For example, 120 stored
            // key presses plus a row of 30 give 150, so a batch sent twice counts twice.
            command.CommandText="""
INSERT INTO daily_activity VALUES ($day,$profile,$keys,$left,$right,$middle,$distance,$scroll,$active)
ON CONFLICT(day,profile) DO UPDATE SET
key_presses=key_presses+excluded.key_presses, left_clicks=left_clicks+excluded.left_clicks,
right_clicks=right_clicks+excluded.right_clicks, middle_clicks=middle_clicks+excluded.middle_clicks,
distance_pixels=distance_pixels+excluded.distance_pixels, scroll_steps=scroll_steps+excluded.scroll_steps,
active_seconds=active_seconds+excluded.active_seconds;
""";
            command.Parameters.AddWithValue("$day",a.Day.ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("$profile",a.Profile);
            command.Parameters.AddWithValue("$keys",a.KeyPresses);
            command.Parameters.AddWithValue("$left",a.LeftClicks);
            command.Parameters.AddWithValue("$right",a.RightClicks);
            command.Parameters.AddWithValue("$middle",a.MiddleClicks);
            command.Parameters.AddWithValue("$distance",a.DistancePixels);
            command.Parameters.AddWithValue("$scroll",a.ScrollSteps);
            command.Parameters.AddWithValue("$active",a.ActiveSeconds);
            command.ExecuteNonQuery();
        }
        transaction.Commit(); return true;},cancellationToken);
    }
    public async Task<IReadOnlyList<DailyAggregate>> ReadAsync(DateOnly from,DateOnly through,CancellationToken cancellationToken=default)
    {
        if(through<from)throw new ArgumentException("End date precedes start date.");
        return await ExecuteAsync(connection=>
        {
            using var command=connection.CreateCommand();
            // The reader indexes below follow the column order of CREATE TABLE.
            command.CommandText="SELECT * FROM daily_activity WHERE day BETWEEN $from AND $to ORDER BY day, profile;";
            command.Parameters.AddWithValue("$from",from.ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("$to",through.ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture));
            using var reader=command.ExecuteReader();
            var list=new List<DailyAggregate>();
            while(reader.Read())list.Add(new(
                DateOnly.ParseExact(reader.GetString(0),"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None),
                reader.GetString(1),reader.GetInt64(2),reader.GetInt64(3),reader.GetInt64(4),reader.GetInt64(5),reader.GetDouble(6),reader.GetInt64(7),reader.GetDouble(8)));
            return (IReadOnlyList<DailyAggregate>)list;
        },cancellationToken);
    }
}
