// Example: 001's main store jobs against a PostgreSQL server given by a connection string
// (argument 1, or env PCCAFE_PG), e.g. "Host=127.0.0.1;Port=5432;Username=postgres;Database=postgres".
// It creates the database "elbedex_example" if missing and keeps the store's profile and key in <temp>/elbedex-example/.
using ElbeDex;
using Npgsql;

// Runs the store's main jobs in order against a PostgreSQL server. It first makes sure the example
// database exists over a plain connection, then saves a connection profile. Next it opens the
// store, stores one seat, commits one settlement twice, and opens and then closes one cash shift.
var cs = args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("PCCAFE_PG")
    ?? throw new ArgumentException("usage: ElbeDexExample <connection string> (or set PCCAFE_PG)");
// The builder parses the same string, so host, port and credentials can be copied into the profile
// below. A missing password becomes an empty string.
var server = new NpgsqlConnectionStringBuilder(cs);
using (var connection = new NpgsqlConnection(cs))
{
    connection.Open();
    using var exists = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = 'elbedex_example'", connection);
    // ExecuteScalar gives null when no row matches, so the database is created only when absent.
    if (exists.ExecuteScalar() is null)
    {
        new NpgsqlCommand("CREATE DATABASE elbedex_example", connection).ExecuteNonQuery();
    }
}

var folder = Path.Combine(Path.GetTempPath(), "elbedex-example");
var profiles = new PostgreSqlConnectionProfileStore(Path.Combine(folder, "postgres-profile.dat"));
profiles.Save(new PostgreSqlConnectionProfile
{
    Host = server.Host!, Port = server.Port, DatabaseName = "elbedex_example",
    AdminUsername = server.Username!, AdminPassword = server.Password ?? "",
    AppUsername = server.Username!, AppPassword = server.Password ?? ""
});
var store = new ElbeDexStore(profiles, Path.Combine(folder, "key.dat"));
store.EnsureCreated();
Console.WriteLine($"store: {store.DatabasePath}, database time {store.GetDatabaseLocalNow():yyyy-MM-dd HH:mm:ss}");

var seat = new SeatLayoutSnapshot("7", "01:00", "", "사용중", 120, 80, 10, 20, "127.0.0.1", "", "", "홍길동", "m1",
    "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", null!);
store.SaveSeatLayout(seat);
Console.WriteLine($"seats: {string.Join(", ", store.LoadSeatLayouts().Select(s => $"{s.PcNumber} {s.Status} {s.CurrentUserName}"))}");

var now = DateTime.UtcNow;
// The id includes the current ticks, so each run stores a new settlement.
var settlement = new SeatSettlementDetailSnapshot($"example:{now.Ticks}", now.ToString("O"), "7", "홍길동", "m1", "회원",
    "60분", "60분", "", "", "", "1000", "0", "00:30", "", 60, 60, 0, 0, 0, 1000, 0, false, false, [], [], []);
// Both calls pass the same settlement id, and each out flag reports whether that id was already
// committed.
store.CommitFinalSettlement([], seat with { Status = "빈자리" }, settlement, out var first);
store.CommitFinalSettlement([], seat with { Status = "빈자리" }, settlement, out var second);
Console.WriteLine($"settlement {settlement.SettlementId}: committed (first call already committed: {first}, second: {second}); stored {store.LoadSeatSettlementDetails().Count}");

var shift = store.UpsertCashVaultShiftSnapshot(new CashVaultShiftSnapshot($"shift-{now.Ticks}", "직원", now.AddHours(-1).ToString("O"),
    10000, 10000, 0, [], "", 0, 0, 0, []));
// Upserting with the same ShiftId updates the shift opened above, adding its end time and end
// count.
var closed = store.UpsertCashVaultShiftSnapshot(shift with { EndedAtUtc = DateTime.UtcNow.ToString("O"), EndCountedAmount = 10000 });
Console.WriteLine($"cash shift {closed.ShiftId}: start {closed.StartCountedAmount}, end {closed.EndCountedAmount}, difference {closed.CashReconciliationDifferenceAmount}");
