/*
 * Brings the store's PostgreSQL database to the shape the rest of the store expects, once per
 * store instance. EnsureCreated uses a double-checked lock on _ensureCreatedSync, obtains the
 * encryption key, opens one connection and sends a single batch of CREATE TABLE, ALTER TABLE ADD
 * COLUMN and CREATE INDEX statements, all guarded by IF NOT EXISTS. On that same connection it
 * then runs a fixed sequence of helper steps: expression indexes, backfills for coupon, game-data,
 * order-history and VAN transaction tables, and cash-vault recovery. The _isCreatedEnsured flag is
 * raised only after every step returns, so a throw anywhere leaves it false and the next call
 * repeats the whole sequence.
 */
namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Callers may invoke this any number of times from any thread. The lock is held for the whole
    /// schema-and-backfill run, so a caller arriving mid-run waits and then sees the flag set. The
    /// flag lives on this instance rather than in the database, so each new store object repeats
    /// every statement and every helper step against a database that may already be fully built.
    /// Each statement is therefore written to do nothing when its object exists, and each helper
    /// step runs again over data it may already have handled.
    /// </summary>
    public void EnsureCreated()
    {
        // Fast path: once an earlier call has finished, return without taking the lock or touching
        // the database.
        if (_isCreatedEnsured)
        {
            // Returning here skips loading the key and opening a connection, so repeat calls cost
            // only a field read.
            return;
        }

        // _ensureCreatedSync serializes the setup run within this instance only. It does not
        // coordinate with another process running the same batch against the same database.
        lock (_ensureCreatedSync)
        {
            // Second check under the lock: a thread that waited here while another finished the
            // run must not repeat it.
            if (_isCreatedEnsured)
            {
                return;
            }

            // The key is obtained before any connection opens and is then passed to each backfill
            // step below. If obtaining it throws, nothing has been sent to the database and the
            // flag stays false.
            var key = LoadOrCreateEncryptionKeyCached();
            // One connection carries the batch and every later step. It is disposed when the lock
            // block exits, whether the steps succeed or throw.
            using var connection = OpenConnection();
            // Every helper step is called inside this block, so the command object stays
            // undisposed until all of them have returned.
            using (var pragma = connection.CreateCommand())
            {
                // The statements follow a fixed pattern: CREATE TABLE IF NOT EXISTS with the
                // current columns, then ALTER TABLE ADD COLUMN IF NOT EXISTS for columns older
                // databases lack, then indexes. On a fresh database each ALTER finds its column
                // already present and does nothing, and a repeated ALTER is equally harmless. Some
                // columns exist only through their ALTER; for example, riot_valorant_game_data and
                // time_coupons are created without session_id and owner_type. An index on an added
                // column must stay after that column's ALTER, or the batch fails on an older
                // database before reaching it.
                pragma.CommandText =
                    @"CREATE TABLE IF NOT EXISTS meta (
    meta_key TEXT PRIMARY KEY,
    meta_value TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS game_detail_retention_state (
    game_kind TEXT NOT NULL,
    row_key TEXT NOT NULL,
    source_updated_at_utc TIMESTAMPTZ NOT NULL,
    summary_version INTEGER NOT NULL,
    verified BOOLEAN NOT NULL,
    PRIMARY KEY (game_kind, row_key)
);

CREATE TABLE IF NOT EXISTS dranedor_coupon_cancel_locks (
    coupon_id TEXT PRIMARY KEY,
    group_id TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS seat_layouts (
    row_key TEXT PRIMARY KEY,
    sort_order INTEGER NOT NULL,
    payload TEXT NOT NULL,
    updated_at_utc TIMESTAMPTZ NOT NULL
);

CREATE TABLE IF NOT EXISTS client_heartbeats (
    pc_number TEXT PRIMARY KEY,
    remote_ip_address TEXT NOT NULL,
    machine_name TEXT NOT NULL,
    user_name TEXT NOT NULL,
    last_heartbeat_at_utc TIMESTAMPTZ NOT NULL,
    system_started_at_utc TIMESTAMPTZ NULL
);

ALTER TABLE client_heartbeats
ADD COLUMN IF NOT EXISTS system_started_at_utc TIMESTAMPTZ NULL;

CREATE INDEX IF NOT EXISTS idx_client_heartbeats_last_seen
ON client_heartbeats (last_heartbeat_at_utc DESC);

CREATE TABLE IF NOT EXISTS product_click_stats (
    product_id TEXT PRIMARY KEY,
    click_count BIGINT NOT NULL DEFAULT 0,
    updated_at_utc TIMESTAMPTZ NOT NULL
);

CREATE TABLE IF NOT EXISTS network_ping_targets (
    target_host TEXT PRIMARY KEY,
    widget_id TEXT NOT NULL DEFAULT '',
    registered_at_utc TIMESTAMPTZ NOT NULL,
    last_requested_at_utc TIMESTAMPTZ NOT NULL,
    last_collected_at_utc TIMESTAMPTZ NULL
);

CREATE INDEX IF NOT EXISTS idx_network_ping_targets_requested
ON network_ping_targets (last_requested_at_utc DESC, target_host ASC);

CREATE TABLE IF NOT EXISTS network_ping_history (
    sample_id BIGSERIAL PRIMARY KEY,
    target_host TEXT NOT NULL,
    widget_id TEXT NOT NULL DEFAULT '',
    checked_at_utc TIMESTAMPTZ NOT NULL,
    success BOOLEAN NOT NULL,
    latency_ms DOUBLE PRECISION NOT NULL,
    time_to_live INTEGER NULL,
    response_address TEXT NOT NULL DEFAULT '',
    ip_status TEXT NOT NULL DEFAULT '',
    status_text TEXT NOT NULL DEFAULT '',
    error_text TEXT NOT NULL DEFAULT ''
);

CREATE INDEX IF NOT EXISTS idx_network_ping_history_target_checked
ON network_ping_history (target_host, checked_at_utc DESC, sample_id DESC);

CREATE INDEX IF NOT EXISTS idx_network_ping_history_checked
ON network_ping_history (checked_at_utc ASC);

CREATE TABLE IF NOT EXISTS client_hardware_inventory (
    pc_number TEXT PRIMARY KEY,
    current_hash TEXT NOT NULL,
    has_hardware_change BOOLEAN NOT NULL DEFAULT FALSE,
    payload TEXT NOT NULL,
    updated_at_utc TIMESTAMPTZ NOT NULL,
    changed_at_utc TIMESTAMPTZ NULL
);

CREATE INDEX IF NOT EXISTS idx_client_hardware_inventory_updated
ON client_hardware_inventory (updated_at_utc DESC);

CREATE INDEX IF NOT EXISTS idx_client_hardware_inventory_changed
ON client_hardware_inventory (changed_at_utc DESC)
WHERE has_hardware_change = TRUE;

CREATE TABLE IF NOT EXISTS remote_control_clients (
    pc_number TEXT PRIMARY KEY,
    payload TEXT NOT NULL,
    updated_at_utc TIMESTAMPTZ NOT NULL
);

CREATE INDEX IF NOT EXISTS idx_remote_control_clients_updated
ON remote_control_clients (updated_at_utc DESC);

CREATE TABLE IF NOT EXISTS members (
    row_key TEXT PRIMARY KEY,
    sort_order INTEGER NOT NULL,
    payload TEXT NOT NULL,
    updated_at_utc TIMESTAMPTZ NOT NULL
);

CREATE TABLE IF NOT EXISTS member_mileage_grants (
    row_key TEXT PRIMARY KEY,
    member_id TEXT NOT NULL,
    expires_at_utc TIMESTAMPTZ NULL,
    payload TEXT NOT NULL,
    updated_at_utc TIMESTAMPTZ NOT NULL
);

CREATE INDEX IF NOT EXISTS idx_member_mileage_grants_member_expiry
ON member_mileage_grants (member_id, expires_at_utc ASC);

CREATE TABLE IF NOT EXISTS member_id_aliases (
    previous_member_id TEXT PRIMARY KEY,
    member_id TEXT NOT NULL,
    renamed_at_utc TIMESTAMPTZ NOT NULL
);

-- 입장 제한 신분증확인의 회원별 누적 기록(이용 한 건에 한 줄). 36시간짜리 meta 기록과 달리 영구 보존한다.
CREATE TABLE IF NOT EXISTS member_identity_check_history (
    member_id TEXT NOT NULL,
    session_key TEXT NOT NULL,
    checked_at_utc TIMESTAMPTZ NOT NULL,
    staff_name TEXT NOT NULL DEFAULT '',
    pc_number TEXT NOT NULL DEFAULT '',
    PRIMARY KEY (member_id, session_key)
);

CREATE INDEX IF NOT EXISTS idx_member_identity_check_history_member
ON member_identity_check_history (lower(member_id), checked_at_utc DESC);

CREATE TABLE IF NOT EXISTS rate_plans (
    row_key TEXT PRIMARY KEY,
    sort_order INTEGER NOT NULL,
    payload TEXT NOT NULL,
    updated_at_utc TIMESTAMPTZ NOT NULL
);

CREATE TABLE IF NOT EXISTS time_coupons (
    row_key TEXT PRIMARY KEY,
    sort_order INTEGER NOT NULL,
    payload TEXT NOT NULL,
    updated_at_utc TIMESTAMPTZ NOT NULL
);

ALTER TABLE time_coupons
ADD COLUMN IF NOT EXISTS owner_type TEXT NOT NULL DEFAULT '';

ALTER TABLE time_coupons
ADD COLUMN IF NOT EXISTS owner_id TEXT NOT NULL DEFAULT '';

ALTER TABLE time_coupons
ADD COLUMN IF NOT EXISTS purchased_at_local TIMESTAMP WITHOUT TIME ZONE NULL;

-- 결제취소 시각(PaymentCanceledAtUtc)이 적힌 쿠폰 표시. 결제관리 기간 조회가 복호화 전에 후보를 좁힐 때 쓴다.
ALTER TABLE time_coupons
ADD COLUMN IF NOT EXISTS has_payment_cancel_stamp BOOLEAN NOT NULL DEFAULT FALSE;

CREATE INDEX IF NOT EXISTS idx_time_coupons_owner_sort
ON time_coupons (owner_type, owner_id, sort_order ASC, row_key ASC);

CREATE INDEX IF NOT EXISTS idx_time_coupons_purchased_at_local
ON time_coupons (purchased_at_local DESC, row_key DESC);

CREATE INDEX IF NOT EXISTS idx_time_coupons_updated
ON time_coupons (updated_at_utc DESC, row_key DESC);

CREATE TABLE IF NOT EXISTS product_order_history_rows (
    order_id TEXT PRIMARY KEY,
    pc_number TEXT NOT NULL,
    ordered_by_member_id TEXT NOT NULL,
    status TEXT NOT NULL,
    order_kind TEXT NOT NULL,
    payment_method TEXT NOT NULL,
    total_amount INTEGER NOT NULL,
    mileage_used_amount INTEGER NOT NULL DEFAULT 0,
    is_prepaid BOOLEAN NOT NULL DEFAULT FALSE,
    bank_transfer_processed_at_utc TIMESTAMPTZ NULL,
    completed_at_utc TIMESTAMPTZ NULL,
    canceled_at_utc TIMESTAMPTZ NULL,
    time_payment_refunded_at_utc TIMESTAMPTZ NULL,
    mileage_payment_refunded_at_utc TIMESTAMPTZ NULL,
    ordered_at_utc TIMESTAMPTZ NOT NULL,
    payload TEXT NOT NULL,
    payload_hash TEXT NOT NULL DEFAULT '',
    updated_at_utc TIMESTAMPTZ NOT NULL
);

CREATE TABLE IF NOT EXISTS bank_transfer_refund_requests (
    request_id TEXT PRIMARY KEY,
    order_id TEXT NOT NULL,
    seat_label TEXT NOT NULL,
    owner_member_id TEXT NOT NULL,
    status TEXT NOT NULL,
    requested_amount INTEGER NOT NULL DEFAULT 0,
    completed_amount INTEGER NOT NULL DEFAULT 0,
    requested_at_utc TIMESTAMPTZ NOT NULL,
    processed_at_utc TIMESTAMPTZ NULL,
    payload TEXT NOT NULL,
    updated_at_utc TIMESTAMPTZ NOT NULL
);

CREATE INDEX IF NOT EXISTS ix_bank_transfer_refund_requests_status
ON bank_transfer_refund_requests (status, requested_at_utc DESC);

CREATE INDEX IF NOT EXISTS ix_bank_transfer_refund_requests_order
ON bank_transfer_refund_requests (order_id);

-- 한 주문에 처리 대기 중인 신청은 하나만 존재해야 한다.
CREATE UNIQUE INDEX IF NOT EXISTS ux_bank_transfer_refund_requests_active_order
ON bank_transfer_refund_requests (order_id)
WHERE status IN ('requested', 'approved');

ALTER TABLE product_order_history_rows
ADD COLUMN IF NOT EXISTS payment_method TEXT NOT NULL DEFAULT '';

ALTER TABLE product_order_history_rows
ADD COLUMN IF NOT EXISTS total_amount INTEGER NOT NULL DEFAULT 0;

ALTER TABLE product_order_history_rows
ADD COLUMN IF NOT EXISTS mileage_used_amount INTEGER NOT NULL DEFAULT 0;

ALTER TABLE product_order_history_rows
ADD COLUMN IF NOT EXISTS is_prepaid BOOLEAN NOT NULL DEFAULT FALSE;

ALTER TABLE product_order_history_rows
ADD COLUMN IF NOT EXISTS bank_transfer_processed_at_utc TIMESTAMPTZ NULL;

ALTER TABLE product_order_history_rows
ADD COLUMN IF NOT EXISTS completed_at_utc TIMESTAMPTZ NULL;

ALTER TABLE product_order_history_rows
ADD COLUMN IF NOT EXISTS canceled_at_utc TIMESTAMPTZ NULL;

ALTER TABLE product_order_history_rows
ADD COLUMN IF NOT EXISTS time_payment_refunded_at_utc TIMESTAMPTZ NULL;

ALTER TABLE product_order_history_rows
ADD COLUMN IF NOT EXISTS mileage_payment_refunded_at_utc TIMESTAMPTZ NULL;

ALTER TABLE product_order_history_rows
ADD COLUMN IF NOT EXISTS payload_hash TEXT NOT NULL DEFAULT '';

CREATE INDEX IF NOT EXISTS idx_product_order_history_rows_ordered
ON product_order_history_rows (ordered_at_utc DESC, order_id DESC);

CREATE INDEX IF NOT EXISTS idx_product_order_history_rows_pc_ordered
ON product_order_history_rows (pc_number, ordered_at_utc DESC, order_id DESC);

CREATE INDEX IF NOT EXISTS idx_product_order_history_rows_member_ordered
ON product_order_history_rows (ordered_by_member_id, ordered_at_utc DESC, order_id DESC);

CREATE INDEX IF NOT EXISTS idx_product_order_history_rows_status_ordered
ON product_order_history_rows (status, ordered_at_utc DESC, order_id DESC);

CREATE INDEX IF NOT EXISTS idx_product_order_history_rows_kind_ordered
ON product_order_history_rows (order_kind, ordered_at_utc DESC, order_id DESC);

CREATE INDEX IF NOT EXISTS idx_product_order_history_rows_bank_transfer_processed
ON product_order_history_rows (bank_transfer_processed_at_utc DESC, order_id DESC);

CREATE INDEX IF NOT EXISTS idx_product_order_history_rows_completed
ON product_order_history_rows (completed_at_utc DESC, order_id DESC);

CREATE INDEX IF NOT EXISTS idx_product_order_history_rows_canceled
ON product_order_history_rows (canceled_at_utc DESC, order_id DESC);

CREATE INDEX IF NOT EXISTS idx_product_order_history_rows_time_payment_refunded
ON product_order_history_rows (time_payment_refunded_at_utc DESC, order_id DESC);

CREATE INDEX IF NOT EXISTS idx_product_order_history_rows_mileage_payment_refunded
ON product_order_history_rows (mileage_payment_refunded_at_utc DESC, order_id DESC);

CREATE INDEX IF NOT EXISTS idx_product_order_history_rows_status_kind_ordered
ON product_order_history_rows (status, order_kind, ordered_at_utc DESC, order_id DESC);

CREATE INDEX IF NOT EXISTS idx_product_order_history_rows_updated
ON product_order_history_rows (updated_at_utc DESC, order_id DESC);

CREATE INDEX IF NOT EXISTS idx_product_order_history_rows_payment_match_v2
ON product_order_history_rows (status, order_kind, total_amount, is_prepaid, bank_transfer_processed_at_utc, ordered_at_utc DESC, order_id DESC)
WHERE total_amount > 0;

CREATE TABLE IF NOT EXISTS van_payment_transaction_rows (
    transaction_id TEXT PRIMARY KEY,
    order_id TEXT NOT NULL,
    action TEXT NOT NULL,
    completed_at_utc TIMESTAMPTZ NOT NULL,
    payload TEXT NOT NULL,
    updated_at_utc TIMESTAMPTZ NOT NULL
);

CREATE INDEX IF NOT EXISTS idx_van_payment_transaction_rows_completed
ON van_payment_transaction_rows (completed_at_utc DESC, transaction_id DESC);

CREATE INDEX IF NOT EXISTS idx_van_payment_transaction_rows_order_completed
ON van_payment_transaction_rows (order_id, completed_at_utc DESC, transaction_id DESC);

CREATE INDEX IF NOT EXISTS idx_van_payment_transaction_rows_action_completed
ON van_payment_transaction_rows (action, completed_at_utc DESC, transaction_id DESC);

CREATE TABLE IF NOT EXISTS pc_messages (
    row_key TEXT PRIMARY KEY,
    pc_number TEXT NOT NULL,
    payload TEXT NOT NULL,
    created_at_utc TIMESTAMPTZ NOT NULL
);

CREATE INDEX IF NOT EXISTS idx_pc_messages_pc_created
ON pc_messages (pc_number, created_at_utc DESC);

CREATE INDEX IF NOT EXISTS idx_pc_messages_created
ON pc_messages (created_at_utc);

CREATE TABLE IF NOT EXISTS operation_logs (
    row_key TEXT PRIMARY KEY,
    log_kind TEXT NOT NULL,
    source TEXT NOT NULL,
    pc_number TEXT NOT NULL,
    payload TEXT NOT NULL,
    created_at_utc TIMESTAMPTZ NOT NULL
);

CREATE INDEX IF NOT EXISTS idx_operation_logs_kind_created
ON operation_logs (log_kind, created_at_utc DESC);

CREATE INDEX IF NOT EXISTS idx_operation_logs_created
ON operation_logs (created_at_utc DESC, row_key DESC);

CREATE TABLE IF NOT EXISTS riot_league_game_data (
    row_key TEXT PRIMARY KEY,
    session_id TEXT NOT NULL DEFAULT '',
    store_id TEXT NOT NULL,
    pc_number TEXT NOT NULL,
    user_name TEXT NOT NULL DEFAULT '',
    summoner_puuid TEXT NOT NULL,
    riot_match_id TEXT NOT NULL,
    processing_status TEXT NOT NULL DEFAULT 'pending',
    has_match_data BOOLEAN NOT NULL DEFAULT FALSE,
    completed_normally BOOLEAN NOT NULL DEFAULT FALSE,
    has_local_game_data BOOLEAN NOT NULL DEFAULT FALSE,
    participant_id TEXT NOT NULL DEFAULT '',
    payload TEXT NOT NULL,
    started_at_utc TIMESTAMPTZ NOT NULL,
    ended_at_utc TIMESTAMPTZ NOT NULL,
    updated_at_utc TIMESTAMPTZ NOT NULL
);

ALTER TABLE riot_league_game_data
ADD COLUMN IF NOT EXISTS session_id TEXT NOT NULL DEFAULT '';

ALTER TABLE riot_league_game_data
ADD COLUMN IF NOT EXISTS user_name TEXT NOT NULL DEFAULT '';

CREATE INDEX IF NOT EXISTS idx_riot_league_game_data_ended
ON riot_league_game_data (ended_at_utc DESC, row_key DESC);

CREATE INDEX IF NOT EXISTS idx_riot_league_game_data_session
ON riot_league_game_data (session_id, updated_at_utc DESC, row_key DESC);

CREATE INDEX IF NOT EXISTS idx_riot_league_game_data_store_ended
ON riot_league_game_data (store_id, ended_at_utc DESC);

CREATE INDEX IF NOT EXISTS idx_riot_league_game_data_store_ended_key
ON riot_league_game_data (store_id, ended_at_utc DESC, row_key DESC);

CREATE INDEX IF NOT EXISTS idx_riot_league_game_data_user_ended
ON riot_league_game_data (user_name, ended_at_utc DESC, row_key DESC);

CREATE INDEX IF NOT EXISTS idx_riot_league_game_data_store_user_ended
ON riot_league_game_data (store_id, user_name, ended_at_utc DESC, row_key DESC);

CREATE INDEX IF NOT EXISTS idx_riot_league_game_data_started_user
ON riot_league_game_data (started_at_utc, user_name)
WHERE user_name <> '';

CREATE INDEX IF NOT EXISTS idx_riot_league_game_data_match
ON riot_league_game_data (riot_match_id);

ALTER TABLE riot_league_game_data
ADD COLUMN IF NOT EXISTS user_name TEXT NOT NULL DEFAULT '';

ALTER TABLE riot_league_game_data
ADD COLUMN IF NOT EXISTS processing_status TEXT NOT NULL DEFAULT 'pending';

ALTER TABLE riot_league_game_data
ADD COLUMN IF NOT EXISTS has_match_data BOOLEAN NOT NULL DEFAULT FALSE;

ALTER TABLE riot_league_game_data
ADD COLUMN IF NOT EXISTS completed_normally BOOLEAN NOT NULL DEFAULT FALSE;

ALTER TABLE riot_league_game_data
ADD COLUMN IF NOT EXISTS has_local_game_data BOOLEAN NOT NULL DEFAULT FALSE;

ALTER TABLE riot_league_game_data
ADD COLUMN IF NOT EXISTS participant_id TEXT NOT NULL DEFAULT '';

CREATE INDEX IF NOT EXISTS idx_riot_league_game_data_visibility
ON riot_league_game_data (store_id, processing_status, has_match_data, completed_normally, ended_at_utc DESC);

CREATE INDEX IF NOT EXISTS idx_riot_league_game_data_stale_sync_updated
ON riot_league_game_data (updated_at_utc)
WHERE processing_status IN ('failed', 'pending');

CREATE TABLE IF NOT EXISTS riot_valorant_game_data (
    row_key TEXT PRIMARY KEY,
    store_id TEXT NOT NULL,
    pc_number TEXT NOT NULL,
    user_name TEXT NOT NULL DEFAULT '',
    player_puuid TEXT NOT NULL,
    riot_match_id TEXT NOT NULL,
    processing_status TEXT NOT NULL DEFAULT 'pending',
    has_match_data BOOLEAN NOT NULL DEFAULT FALSE,
    completed_normally BOOLEAN NOT NULL DEFAULT FALSE,
    has_local_game_data BOOLEAN NOT NULL DEFAULT FALSE,
    participant_id TEXT NOT NULL DEFAULT '',
    payload TEXT NOT NULL,
    started_at_utc TIMESTAMPTZ NOT NULL,
    ended_at_utc TIMESTAMPTZ NOT NULL,
    updated_at_utc TIMESTAMPTZ NOT NULL
);

ALTER TABLE riot_valorant_game_data
ADD COLUMN IF NOT EXISTS user_name TEXT NOT NULL DEFAULT '';

ALTER TABLE riot_valorant_game_data
ADD COLUMN IF NOT EXISTS session_id TEXT NOT NULL DEFAULT '';

CREATE INDEX IF NOT EXISTS idx_riot_valorant_game_data_session
ON riot_valorant_game_data (session_id, updated_at_utc DESC, row_key DESC);

CREATE INDEX IF NOT EXISTS idx_riot_valorant_game_data_ended
ON riot_valorant_game_data (ended_at_utc DESC, row_key DESC);

CREATE INDEX IF NOT EXISTS idx_riot_valorant_game_data_store_ended
ON riot_valorant_game_data (store_id, ended_at_utc DESC);

CREATE INDEX IF NOT EXISTS idx_riot_valorant_game_data_store_ended_key
ON riot_valorant_game_data (store_id, ended_at_utc DESC, row_key DESC);

CREATE INDEX IF NOT EXISTS idx_riot_valorant_game_data_user_ended
ON riot_valorant_game_data (user_name, ended_at_utc DESC, row_key DESC);

CREATE INDEX IF NOT EXISTS idx_riot_valorant_game_data_store_user_ended
ON riot_valorant_game_data (store_id, user_name, ended_at_utc DESC, row_key DESC);

CREATE INDEX IF NOT EXISTS idx_riot_valorant_game_data_started_user
ON riot_valorant_game_data (started_at_utc, user_name)
WHERE user_name <> '';

CREATE INDEX IF NOT EXISTS idx_riot_valorant_game_data_match
ON riot_valorant_game_data (riot_match_id);

ALTER TABLE riot_valorant_game_data
ADD COLUMN IF NOT EXISTS user_name TEXT NOT NULL DEFAULT '';

ALTER TABLE riot_valorant_game_data
ADD COLUMN IF NOT EXISTS processing_status TEXT NOT NULL DEFAULT 'pending';

ALTER TABLE riot_valorant_game_data
ADD COLUMN IF NOT EXISTS has_match_data BOOLEAN NOT NULL DEFAULT FALSE;

ALTER TABLE riot_valorant_game_data
ADD COLUMN IF NOT EXISTS completed_normally BOOLEAN NOT NULL DEFAULT FALSE;

ALTER TABLE riot_valorant_game_data
ADD COLUMN IF NOT EXISTS has_local_game_data BOOLEAN NOT NULL DEFAULT FALSE;

ALTER TABLE riot_valorant_game_data
ADD COLUMN IF NOT EXISTS participant_id TEXT NOT NULL DEFAULT '';

CREATE INDEX IF NOT EXISTS idx_riot_valorant_game_data_visibility
ON riot_valorant_game_data (store_id, processing_status, has_match_data, completed_normally, ended_at_utc DESC);

CREATE INDEX IF NOT EXISTS idx_riot_valorant_game_data_stale_sync_updated
ON riot_valorant_game_data (updated_at_utc)
WHERE processing_status IN ('failed', 'pending');

CREATE TABLE IF NOT EXISTS pubg_game_data (
    row_key TEXT PRIMARY KEY,
    store_id TEXT NOT NULL,
    pc_number TEXT NOT NULL,
    user_name TEXT NOT NULL DEFAULT '',
    account_id TEXT NOT NULL,
    player_name TEXT NOT NULL,
    shard TEXT NOT NULL,
    pubg_match_id TEXT NOT NULL,
    processing_status TEXT NOT NULL DEFAULT 'pending',
    has_match_data BOOLEAN NOT NULL DEFAULT FALSE,
    completed_normally BOOLEAN NOT NULL DEFAULT FALSE,
    has_local_game_data BOOLEAN NOT NULL DEFAULT FALSE,
    participant_id TEXT NOT NULL DEFAULT '',
    payload TEXT NOT NULL,
    started_at_utc TIMESTAMPTZ NOT NULL,
    ended_at_utc TIMESTAMPTZ NOT NULL,
    updated_at_utc TIMESTAMPTZ NOT NULL
);

ALTER TABLE pubg_game_data
ADD COLUMN IF NOT EXISTS user_name TEXT NOT NULL DEFAULT '';

CREATE INDEX IF NOT EXISTS idx_pubg_game_data_ended
ON pubg_game_data (ended_at_utc DESC, row_key DESC);

CREATE INDEX IF NOT EXISTS idx_pubg_game_data_store_ended
ON pubg_game_data (store_id, ended_at_utc DESC);

CREATE INDEX IF NOT EXISTS idx_pubg_game_data_store_ended_key
ON pubg_game_data (store_id, ended_at_utc DESC, row_key DESC);

CREATE INDEX IF NOT EXISTS idx_pubg_game_data_user_ended
ON pubg_game_data (user_name, ended_at_utc DESC, row_key DESC);

CREATE INDEX IF NOT EXISTS idx_pubg_game_data_store_user_ended
ON pubg_game_data (store_id, user_name, ended_at_utc DESC, row_key DESC);

CREATE INDEX IF NOT EXISTS idx_pubg_game_data_started_user
ON pubg_game_data (started_at_utc, user_name)
WHERE user_name <> '';

CREATE INDEX IF NOT EXISTS idx_pubg_game_data_match
ON pubg_game_data (pubg_match_id);

ALTER TABLE pubg_game_data
ADD COLUMN IF NOT EXISTS user_name TEXT NOT NULL DEFAULT '';

ALTER TABLE pubg_game_data
ADD COLUMN IF NOT EXISTS processing_status TEXT NOT NULL DEFAULT 'pending';

ALTER TABLE pubg_game_data
ADD COLUMN IF NOT EXISTS has_match_data BOOLEAN NOT NULL DEFAULT FALSE;

ALTER TABLE pubg_game_data
ADD COLUMN IF NOT EXISTS completed_normally BOOLEAN NOT NULL DEFAULT FALSE;

ALTER TABLE pubg_game_data
ADD COLUMN IF NOT EXISTS has_local_game_data BOOLEAN NOT NULL DEFAULT FALSE;

ALTER TABLE pubg_game_data
ADD COLUMN IF NOT EXISTS participant_id TEXT NOT NULL DEFAULT '';

CREATE INDEX IF NOT EXISTS idx_pubg_game_data_account
ON pubg_game_data (account_id);

CREATE INDEX IF NOT EXISTS idx_pubg_game_data_visibility
ON pubg_game_data (store_id, processing_status, has_match_data, completed_normally, ended_at_utc DESC);

CREATE INDEX IF NOT EXISTS idx_pubg_game_data_stale_sync_updated
ON pubg_game_data (updated_at_utc)
WHERE processing_status IN ('failed', 'pending');

CREATE TABLE IF NOT EXISTS seat_settlement_details (
    row_key TEXT PRIMARY KEY,
    pc_number TEXT NOT NULL,
    member_id TEXT NOT NULL,
    payload TEXT NOT NULL,
    settled_at_utc TIMESTAMPTZ NOT NULL
);

CREATE INDEX IF NOT EXISTS idx_seat_settlement_details_settled
ON seat_settlement_details (settled_at_utc DESC, row_key DESC);

CREATE INDEX IF NOT EXISTS idx_seat_settlement_details_member_settled
ON seat_settlement_details (member_id, settled_at_utc DESC);

CREATE INDEX IF NOT EXISTS idx_seat_settlement_details_pc_settled
ON seat_settlement_details (pc_number, settled_at_utc DESC);

CREATE TABLE IF NOT EXISTS cash_vault_entries (
    row_key TEXT PRIMARY KEY,
    source_event_id TEXT NOT NULL,
    source_kind TEXT NOT NULL,
    entry_kind TEXT NOT NULL,
    amount INTEGER NOT NULL,
    payload TEXT NOT NULL,
    created_at_utc TIMESTAMPTZ NOT NULL
);

CREATE UNIQUE INDEX IF NOT EXISTS idx_cash_vault_entries_source_event
ON cash_vault_entries (source_event_id);

CREATE INDEX IF NOT EXISTS idx_cash_vault_entries_created
ON cash_vault_entries (created_at_utc DESC, row_key DESC);

CREATE TABLE IF NOT EXISTS cash_vault_shift_snapshots (
    row_key TEXT PRIMARY KEY,
    staff_name TEXT NOT NULL,
    is_open BOOLEAN NOT NULL,
    payload TEXT NOT NULL,
    started_at_utc TIMESTAMPTZ NOT NULL,
    ended_at_utc TIMESTAMPTZ NULL
);

CREATE INDEX IF NOT EXISTS idx_cash_vault_shift_snapshots_open
ON cash_vault_shift_snapshots (is_open, started_at_utc DESC);

CREATE INDEX IF NOT EXISTS idx_cash_vault_shift_snapshots_started
ON cash_vault_shift_snapshots (started_at_utc DESC, row_key DESC);

CREATE TABLE IF NOT EXISTS kiosk_cash_events (
    row_key TEXT PRIMARY KEY,
    event_id TEXT NOT NULL,
    kiosk_id TEXT NOT NULL,
    device_kind TEXT NOT NULL,
    event_kind TEXT NOT NULL,
    bill_amount INTEGER NOT NULL,
    count_delta INTEGER NOT NULL,
    amount_delta INTEGER NOT NULL,
    payload TEXT NOT NULL,
    created_at_utc TIMESTAMPTZ NOT NULL
);

CREATE UNIQUE INDEX IF NOT EXISTS idx_kiosk_cash_events_event
ON kiosk_cash_events (event_id);

CREATE INDEX IF NOT EXISTS idx_kiosk_cash_events_kiosk_created
ON kiosk_cash_events (kiosk_id, created_at_utc DESC, row_key DESC);";
                // The affected-row count means nothing for DDL, so it is discarded. Any failing
                // statement throws here and stops the run before the helper steps. For example,
                // PostgreSQL refuses to build the unique partial index if two
                // bank_transfer_refund_requests rows for one order_id are both 'requested' or
                // 'approved'. The unique indexes on cash_vault_entries.source_event_id and
                // kiosk_cash_events.event_id likewise make any later insert that repeats an event
                // id fail.
                _ = pragma.ExecuteNonQuery();
                // Runs after the batch because the indexes it adds need their tables to exist. It
                // is given only the connection, not the key.
                EnsureLookupExpressionIndexes(connection);
                // When an ALTER adds a NOT NULL column with a DEFAULT, PostgreSQL gives existing
                // rows that default. An older time_coupons row therefore holds owner_type = '',
                // owner_id = '' and purchased_at_local = NULL. A lookup by owner through
                // idx_time_coupons_owner_sort cannot match such a row while it still holds those
                // defaults. This step needs the key as well as the connection.
                BackfillTimeCouponLookupColumns(connection, key);
                // Every coupon that existed before has_payment_cancel_stamp was added holds FALSE,
                // whatever its payload records. The column's own note says the payment-period
                // lookup narrows candidates by this flag before decrypting. This step must run
                // after the batch has created the column and before that lookup relies on the flag
                // for older rows.
                BackfillTimeCouponPaymentCancelStamps(connection, key);
                // Rows from before the visibility columns hold processing_status = 'pending' and
                // FALSE flags. Until they are corrected, they fall inside the partial index
                // idx_riot_league_game_data_stale_sync_updated, which covers only 'failed' and
                // 'pending' rows. They also fail any visibility filter that requires
                // has_match_data or completed_normally to be true.
                BackfillRiotLeagueGameDataVisibilityColumns(connection, key);
                // Same role as the step above, for riot_valorant_game_data, whose visibility index
                // and stale-sync partial index have the same shape.
                BackfillRiotValorantGameDataVisibilityColumns(connection, key);
                // riot_valorant_game_data gains session_id only through its ALTER, with default
                // ''. Until they hold real values, all older rows share the single key '' in
                // idx_riot_valorant_game_data_session.
                BackfillRiotValorantGameDataSessionIds(connection, key);
                // pubg_game_data gets its visibility columns from ADD COLUMN when the table
                // predates them. Rows from before those columns existed still carry the
                // defaults until this step runs.
                BackfillPubgGameDataVisibilityColumns(connection, key);
                // The batch added payload_hash and the amount, prepaid and timestamp columns with
                // defaults such as payload_hash = '' and total_amount = 0, and the ordering,
                // status and payment-match indexes are built on them.
                // idx_product_order_history_rows_payment_match_v2 covers only rows with
                // total_amount > 0, so a row still at the default 0 is outside it.
                BackfillProductOrderHistoryRows(connection, key);
                // Works on van_payment_transaction_rows, which are keyed by transaction_id and
                // indexed by order_id, action and completed_at_utc. It sits between the
                // order-history step and cash-vault recovery. All three share the connection and
                // key and run strictly one after another.
                BackfillVanTransactionRows(connection, key);
                // Runs last, with force set to true, on every first call per instance.
                // cash_vault_entries.source_event_id is unique, so this step can never leave two
                // stored rows for the same source event, however often it runs.
                RecoverAuthoritativeCashVaultEntries(connection, key, force: true);
                // Set only here, after every step has returned. A throw from any step above skips
                // this line, releases the lock and disposes the connection, so the next call
                // starts again from the batch.
                _isCreatedEnsured = true;
            }
        }
    }
}
