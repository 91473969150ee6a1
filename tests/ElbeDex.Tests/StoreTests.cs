/*
 * Runs ElbeDexStore against a real PostgreSQL database, one per test, named after the test method
 * through CallerMemberName. NewStore drops and recreates that database, writes a connection
 * profile into a fresh temp folder and opens the store with a key file beside it. The Sql and
 * key-rotation helpers derive the database name the same way, so they must be called directly from
 * the test. The tests cover schema creation, round trips, repeated commits, cash and settlement
 * rules, key rotation and saves made while another connection holds a table.
 */
using System.Runtime.CompilerServices;
using ElbeDex;
using Npgsql;
using Xunit;

// Store jobs against the throwaway PostgreSQL that .ci/test starts (PCCAFE_TEST_PG); each test gets its own database.
public class StoreTests
{
    /// <summary>
    /// Both the admin user and the app user in the profile are the user from the test connection
    /// string.
    /// </summary>
    private static ElbeDexStore NewStore([CallerMemberName] string test = "")
    {
        var cs = Environment.GetEnvironmentVariable("PCCAFE_TEST_PG");
        Assert.False(string.IsNullOrWhiteSpace(cs), "PCCAFE_TEST_PG is not set: run `bash .ci/test`, which starts a throwaway PostgreSQL and sets it.");
        var server = new NpgsqlConnectionStringBuilder(cs);
        var database = DatabaseOf(test);
        using (var connection = new NpgsqlConnection(cs))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // WITH (FORCE) ends any sessions still open on a database left over from an earlier
            // run. The name is quoted because it is built from the test name.
            command.CommandText = $"DROP DATABASE IF EXISTS \"{database}\" WITH (FORCE); CREATE DATABASE \"{database}\";";
            command.ExecuteNonQuery();
        }

        // Each store gets its own temp folder. PathOf relies on the profile and the key file
        // sitting side by side in it.
        var folder = Directory.CreateTempSubdirectory("elbedex-store-").FullName;
        var profiles = new PostgreSqlConnectionProfileStore(Path.Combine(folder, "postgres-profile.dat"));
        profiles.Save(new PostgreSqlConnectionProfile
        {
            Host = server.Host!, Port = server.Port, DatabaseName = database,
            AdminUsername = server.Username!, AppUsername = server.Username!
        });
        return new ElbeDexStore(profiles, Path.Combine(folder, "key.dat"));
    }

    /// <summary>
    /// NewStore, Sql and SaveWhileKeyRotationLoads all use this, and they must agree on the name to
    /// reach the test's database.
    /// </summary>
    private static string DatabaseOf(string test) => "store_" + test.ToLowerInvariant();

    private static string PathOf(ElbeDexStore store) => Path.Combine(Path.GetDirectoryName(store.EncryptionKeyPath)!, "postgres-profile.dat");

    /// <summary>
    /// An occupied seat by default, with user 홍길동 and member m1. Tests pass "빈자리" for an empty
    /// seat.
    /// </summary>
    private static SeatLayoutSnapshot Seat(string pc, string status = "사용중") => new(
        pc, "01:00", "", status, 120, 80, 10, 20, "127.0.0.1", "", "", "홍길동", "m1", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", null!);

    /// <summary>
    /// A member settlement on PC 7 with 60 minutes used and 1000 charged.
    /// </summary>
    private static SeatSettlementDetailSnapshot Settlement(string id, DateTime settledAtUtc) => new(
        id, settledAtUtc.ToString("O"), "7", "홍길동", "m1", "회원", "60분", "60분", "", "", "", "1000", "0", "00:30", "",
        60, 60, 0, 0, 0, 1000, 0, false, false, [], [], [], BaseDeductedMinutes: 60, BaseSettledMinutes: 60, RemainingBeforeMinutes: 90);

    [Fact]
    public void EnsureCreated_twice_leaves_a_working_schema()
    {
        var store = NewStore();
        store.EnsureCreated();
        store.EnsureCreated();
        // A second store instance on the same database runs the whole script again.
        var again = new ElbeDexStore(new PostgreSqlConnectionProfileStore(PathOf(store)), store.EncryptionKeyPath);
        again.EnsureCreated();
        // A query that runs without error shows the schema survived three runs of the script.
        Assert.Empty(again.LoadSeatLayouts());
    }

    [Fact]
    public void Saved_seat_layout_loads_back()
    {
        var store = NewStore();
        // The surrounding spaces in the PC number are trimmed on save, so the seat loads back as
        // "7".
        store.SaveSeatLayout(Seat(" 7 "));
        var loaded = Assert.Single(store.LoadSeatLayouts());
        Assert.Equal("7", loaded.PcNumber);
        Assert.Equal("홍길동", store.LoadSeatLayout("7")!.CurrentUserName);
    }

    [Fact]
    public void Final_settlement_commits_once()
    {
        var store = NewStore();
        var settlement = Settlement("s1:" + DateTime.UtcNow.Ticks, DateTime.UtcNow);
        store.CommitFinalSettlement([], Seat("7", "빈자리"), settlement, out var first);
        // The repeat commit flags itself as a duplicate through its out value and returns the
        // stored result: 1000 rather than the 5000 passed in, and "빈자리" rather than the new
        // status.
        var (seat, detail) = store.CommitFinalSettlement([], Seat("7", "다른값"), settlement with { UsedAmount = 5000 }, out var second);
        Assert.False(first);
        Assert.True(second);
        Assert.Equal(1000, detail.UsedAmount);
        Assert.Equal("빈자리", seat.Status);
        Assert.Single(store.LoadSeatSettlementDetails());
    }

    [Fact]
    public void Cancellation_after_the_window_is_refused()
    {
        var store = NewStore();
        // Settled an hour ago, which this store treats as outside the cancellation window.
        var settlement = Settlement("s2:1", DateTime.UtcNow.AddHours(-1));
        var (seat, _) = store.CommitFinalSettlement([], Seat("7", "빈자리"), settlement);
        var error = Assert.Throws<InvalidOperationException>(() => store.CommitSettlementCancellationForLogin(
            [], "Member", "m1", seat, seat, seat, seat, settlement, out _));
        Assert.Contains("not allowed", error.Message);
    }

    [Fact]
    public void Shift_close_with_a_cash_difference_needs_a_reason()
    {
        var store = NewStore();
        var open = new CashVaultShiftSnapshot("shift1", "직원", DateTime.UtcNow.AddHours(-2).ToString("O"), 10000, 10000, 0, [], "", 0, 0, 0, []);
        store.UpsertCashVaultShiftSnapshot(open);
        // Closing with 12000 counted after a 10000 start leaves a 2000 difference. The store
        // refuses that close until an EndNote is given.
        var close = open with { EndedAtUtc = DateTime.UtcNow.ToString("O"), EndCountedAmount = 12000 };
        Assert.Throws<InvalidOperationException>(() => store.UpsertCashVaultShiftSnapshot(close));
        var closed = store.UpsertCashVaultShiftSnapshot(close with { EndNote = "거스름돈 보충" });
        Assert.Equal(2000, closed.CashReconciliationDifferenceAmount);
        Assert.Equal("거스름돈 보충", Assert.Single(store.LoadCashVaultShiftSnapshots()).EndNote);

        // The kiosk's cash status totals are money, not note counts.
        KioskCashEventSnapshot Note(string id, string device, int bill, int count) => new(id, "k1", device, "refill", bill, count, DateTime.UtcNow.ToString("O"));
        // Totals are bill times count: the dispenser gives 10000×5 + 1000×16 = 66000, and the
        // acceptor gives 5000×3 + 1000×2 = 17000.
        store.AppendKioskCashEvents([Note("e1", "dispenser", 10000, 5), Note("e2", "dispenser", 1000, 16), Note("e3", "acceptor", 5000, 3), Note("e4", "acceptor", 1000, 2)]);
        var kiosk = store.LoadKioskCashDeviceStatus("k1");
        Assert.Equal((66000, 17000), (kiosk.DispenserTotalAmount, kiosk.AcceptorTotalAmount));
    }

    [Fact]
    public void Key_rotation_keeps_data_readable()
    {
        var store = NewStore();
        store.SaveSeatLayout(Seat("7"));
        var oldKey = store.GetCurrentEncryptionKey();
        // The new key is persisted. A second store opened on the same profile and key path reads
        // it back and still decrypts the seat saved under the old key.
        store.UpdateEncryptionKey("rotated-key-0123456789");
        Assert.NotEqual(oldKey, store.GetCurrentEncryptionKey());
        var reopened = new ElbeDexStore(new PostgreSqlConnectionProfileStore(PathOf(store)), store.EncryptionKeyPath);
        Assert.Equal("rotated-key-0123456789", reopened.GetCurrentEncryptionKey());
        Assert.Equal("홍길동", Assert.Single(reopened.LoadSeatLayouts()).CurrentUserName);
    }

    /// <summary>
    /// Opens a connection to the calling test's database and runs raw SQL, to set up tables or rows
    /// without going through the store.
    /// </summary>
    private static void Sql(string sql, [CallerMemberName] string test = "")
    {
        var cs = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("PCCAFE_TEST_PG")) { Database = DatabaseOf(test) };
        using var connection = new NpgsqlConnection(cs.ConnectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    [Fact]
    public void Old_pubg_table_gets_its_new_columns()
    {
        var store = NewStore();
        // Pre-creates pubg_game_data with only an older column set. EnsureCreated must then work
        // on that existing table instead of failing on it.
        Sql("""
            CREATE TABLE pubg_game_data (row_key TEXT PRIMARY KEY, store_id TEXT NOT NULL, pc_number TEXT NOT NULL,
                account_id TEXT NOT NULL, player_name TEXT NOT NULL, shard TEXT NOT NULL, pubg_match_id TEXT NOT NULL,
                payload TEXT NOT NULL, started_at_utc TIMESTAMPTZ NOT NULL, ended_at_utc TIMESTAMPTZ NOT NULL, updated_at_utc TIMESTAMPTZ NOT NULL);
            """);
        store.EnsureCreated();
        Assert.Empty(store.LoadSeatLayouts());
    }

    [Fact]
    public void Member_save_replaces_its_alias_row()
    {
        var store = NewStore();
        var member = new MemberProfileSnapshot("m1", "남", "홍길동", "", "일반", "성인", "", "", false, "", "", "", "", "", "", "", "", "", "", "", "", "", "", "");
        store.SaveMember(member);
        // Renaming the row key leaves the member under a different key. After the cached alias
        // indexes are dropped, the next save must replace that row, not add a second one.
        Sql("UPDATE members SET row_key = 'old-m1' WHERE row_key = 'm1';");
        ElbeDexStore.InvalidateMemberPayloadAliasIndexes();
        store.SaveMember(member with { MemberName = "김철수" });
        Assert.Equal("김철수", Assert.Single(store.LoadMembers()).MemberName);
    }

    private static TimeCouponSnapshot Coupon(string id, string ownerType = "Member", string ownerId = "m1") => new(
        id, ownerType, ownerId, "p1", "time", "1시간", 60, 60, 1000, "cash", "2025-01-01 10:00:00", "", "");

    [Fact]
    public void Coupon_saved_with_its_id_in_other_case_keeps_one_row()
    {
        var store = NewStore();
        store.SaveTimeCoupons([Coupon("ABC")]);
        // Ids match regardless of case. The second save updates the first row, which keeps its
        // original "ABC" but takes the new 30 minutes.
        store.SaveTimeCoupons([Coupon("abc") with { RemainingMinutes = 30 }]);
        var coupon = Assert.Single(store.LoadTimeCoupons());
        Assert.Equal(("ABC", 30), (coupon.CouponId, coupon.RemainingMinutes));
    }

    [Fact]
    public void Waiting_tickets_added_at_once_are_all_kept()
    {
        var store = NewStore();
        // Creates the schema before the sixteen parallel writers start.
        store.EnsureCreated();
        // Even guests buy time (a ticket comes with the new coupon), odd ones get a ticket directly.
        Enumerable.Range(0, 16).AsParallel().WithDegreeOfParallelism(16).ForAll(i =>
        {
            var guest = (10001 + i).ToString();
            if (i % 2 == 0) store.UpsertTimeCoupon(Coupon("c" + i, "Guest", guest), createGuestWaitingTicket: true);
            else store.AddKioskGuestWaitingTicket(new("t" + i, "c" + i, guest, "1시간", 60, 1000, "cash", "", ""));
        });
        // Eight tickets created with coupons and eight added directly must all survive the
        // concurrent writes.
        Assert.Equal(16, store.LoadKioskGuestWaitingTickets().Count);
    }

    [Fact]
    public void Mission_read_counts_only_the_members_own_game_records()
    {
        var store = NewStore();
        store.EnsureCreated();
        // Fills the table with 200,000 processed records, all for user "other" and none for
        // member1.
        Sql("""
            INSERT INTO riot_league_game_data (row_key, store_id, pc_number, user_name, summoner_puuid, riot_match_id, processing_status, payload, started_at_utc, ended_at_utc, updated_at_utc)
            SELECT 'r' || g, 'st', '01', 'other', 'p', 'KR_' || g, 'processed', '{}', now(), now(), now() FROM generate_series(1, 200000) g;
            """);
        Assert.Equal(0, store.LoadGameMissionMemberRecords("league-of-legends", "member1").Count);
    }

    [Fact]
    public void Repeated_staff_meal_request_keeps_the_paid_plan()
    {
        var store = NewStore();
        var request = new StaffMealRequest("meal1", "직원", [new("p1", "김밥", 1, 3000)]) { WorkDate = "2026-11-02", TotalAmount = 3000, AllowanceAmount = 3000 };
        store.PrepareStaffMeal(request);
        store.StartStaffMealPayment("meal1", "counter1");
        store.PrepareStaffMeal(request);
        // The plan is still in the ledger, so its payment can be resumed and not released.
        Assert.Equal("counter1", store.StartStaffMealPayment("meal1", "counter1").PaymentDeviceId);
        // A meal whose payment has started cannot be abandoned.
        Assert.Throws<InvalidOperationException>(() => store.AbandonStaffMeal("meal1"));
    }

    // A table the rotation loads last is held, so the rotation stops in its load phase while the save is made.
    private static void SaveWhileKeyRotationLoads(ElbeDexStore store, Action save, [CallerMemberName] string test = "")
    {
        // A second connection to the test's database holds an ACCESS EXCLUSIVE lock in an open
        // transaction, which blocks every other session on riot_valorant_game_data.
        var cs = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("PCCAFE_TEST_PG")) { Database = DatabaseOf(test) };
        using var holder = new NpgsqlConnection(cs.ConnectionString);
        holder.Open();
        using var hold = holder.BeginTransaction();
        using (var command = new NpgsqlCommand("LOCK TABLE riot_valorant_game_data IN ACCESS EXCLUSIVE MODE;", holder, hold)) command.ExecuteNonQuery();
        var rotation = Task.Run(() => store.UpdateEncryptionKey("rotated-key-0123456789"));
        // Polls pg_locks every 20 ms, up to 500 times (about 10 seconds), until some session is
        // waiting on the table. After that the helper carries on regardless.
        using (var waiting = new NpgsqlCommand("SELECT count(*) FROM pg_locks WHERE NOT granted AND relation = 'riot_valorant_game_data'::regclass;", holder, hold))
            for (var tries = 0; tries < 500 && Convert.ToInt64(waiting.ExecuteScalar()) == 0; tries++) Thread.Sleep(20);
        var saving = Task.Run(save);
        // Gives the save up to one second to reach the store. The wait returns without failing if
        // the save is still blocked.
        saving.Wait(1000);
        // Committing releases the lock. Both tasks are then awaited, so any exception from the
        // rotation or the save surfaces in the test.
        hold.Commit();
        rotation.Wait();
        saving.Wait();
    }

    [Fact]
    public void Member_saved_while_key_rotation_loads_is_kept()
    {
        var store = NewStore();
        var member = new MemberProfileSnapshot("m1", "남", "홍길동", "", "일반", "성인", "", "", false, "", "", "", "", "", "", "", "", "", "", "", "", "", "", "");
        store.SaveMember(member);
        // The new name is saved while the rotation is loading, and it must still be there once the
        // rotation has finished.
        SaveWhileKeyRotationLoads(store, () => store.SaveMember(member with { MemberName = "김철수" }));
        Assert.Equal("김철수", Assert.Single(store.LoadMembers()).MemberName);
    }

    [Fact]
    public void Time_coupon_upserted_while_key_rotation_loads_is_kept()
    {
        var store = NewStore();
        var coupon = new TimeCouponSnapshot("c1", "Member", "m1", "p1", "Member", "1시간", 60, 60, 0, "", "", "", "");
        store.UpsertTimeCoupon(coupon);
        // The upsert leaving 30 minutes is made while the rotation is loading, and it must not be
        // lost when the rotation finishes.
        SaveWhileKeyRotationLoads(store, () => store.UpsertTimeCoupon(coupon with { RemainingMinutes = 30, MutationVersion = 1 }));
        Assert.Equal(30, Assert.Single(store.LoadTimeCoupons()).RemainingMinutes);
    }
}
