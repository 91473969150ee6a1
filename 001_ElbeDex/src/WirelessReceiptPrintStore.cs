/*
 * Keeps receipt print jobs and per-counter worker key hashes in one JSON file. Every call reads
 * the whole state, changes it and rewrites it under one in-process lock. Devices enqueue jobs
 * under a request id, so retries return the same job. A counter that proves its registered secret
 * claims its earliest queued job, receiving a random claim token that it must present to Complete.
 * Expire runs inside most calls to fail jobs never claimed and to mark silent printing jobs
 * uncertain.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ElbeDex;

public sealed class WirelessReceiptPrintStore
{
    /// <summary>
    /// Web defaults give camelCase property names on write and case-insensitive property matching
    /// on read.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _path;
    /// <summary>
    /// Every stored timestamp is this clock's value written as a round-trip "O" string, which
    /// Expire parses back.
    /// </summary>
    private readonly Func<DateTime> _clock;
    /// <summary>
    /// Without this lock, two calls on one instance could both read the file, and the later save
    /// would drop the other's change.
    /// </summary>
    private readonly object _sync = new();

    public WirelessReceiptPrintStore(string path, Func<DateTime>? clock = null)
    {
        _path = Path.GetFullPath(path);
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Re-registering a counter with the same secret only rewrites the file, while a different
    /// secret for a known counter is rejected, so this method cannot replace a key. The 128-counter
    /// limit applies only to new ids, and ids match case-insensitively through Read.
    /// </summary>
    public void RegisterWorker(string counterId, string secret)
    {
        RequireId(counterId);
        RequireSecret(secret);
        lock (_sync)
        {
            var state = Read();
            var hash = Hash(secret);
            if (state.WorkerHashes.TryGetValue(counterId, out var existing) && !FixedEquals(existing, hash))
                throw new UnauthorizedAccessException("이미 등록된 카운터의 작업 키가 일치하지 않습니다.");
            if (!state.WorkerHashes.ContainsKey(counterId) && state.WorkerHashes.Count >= 128)
                throw new InvalidOperationException("카운터 등록 한도에 도달했습니다.");
            state.WorkerHashes[counterId] = hash;
            Save(state);
        }
    }

    public bool AuthorizeWorker(string counterId, string secret)
    {
        // A null secret is hashed as an empty string instead of throwing.
        lock (_sync)
            return Read().WorkerHashes.TryGetValue(counterId, out var hash) && FixedEquals(hash, Hash(secret ?? ""));
    }

    public WirelessReceiptPrintJob Enqueue(
        WirelessReceiptPrintRequest request,
        string fingerprint,
        string transactionId)
    {
        RequireId(request.RequestId);
        RequireId(request.SourceDeviceId);
        RequireId(request.CounterId);
        RequireId(request.OrderId);
        // For example, Copies 0 or 4, or ExpectedAmount 0, throws before any file access.
        if (request.Copies is < 1 or > 3 || request.ExpectedAmount <= 0)
            throw new ArgumentException("인쇄 매수는 1~3장이고 결제금액은 0보다 커야 합니다.");
        lock (_sync)
        {
            var state = Read();
            // Expiring first lets a retried request see the current status of its earlier job.
            Expire(state);
            // The retry key is RequestId plus SourceDeviceId, compared ordinally. A matching retry
            // must carry the same counter, order, copies, amount and fingerprint, or it throws;
            // transactionId is not compared.
            var existing = state.Jobs.FirstOrDefault(j =>
                j.RequestId == request.RequestId && j.SourceDeviceId == request.SourceDeviceId);
            if (existing is not null)
            {
                if (existing.CounterId != request.CounterId || existing.OrderId != request.OrderId ||
                    existing.Copies != request.Copies || existing.Amount != request.ExpectedAmount ||
                    existing.Fingerprint != fingerprint)
                    throw new InvalidOperationException("같은 요청번호로 다른 영수증을 출력할 수 없습니다.");
                // Saved unconditionally so that expiry changes are kept even when no job is added.
                Save(state);
                return existing;
            }
            // At the limit the oldest job that is no longer queued or printing is dropped first.
            var stale = state.Jobs.Count >= 5000 ? state.Jobs.FindIndex(j => j.Status is not ("queued" or "printing")) : -1;
            if (stale >= 0) state.Jobs.RemoveAt(stale);
            // Only one finished job is removed per call, so when all 5000 jobs are queued or
            // printing, the call fails.
            if (state.Jobs.Count >= 5000)
                throw new InvalidOperationException("영수증 작업 보관 한도에 도달했습니다. 관리자에게 문의해 주세요.");
            // Creation and update share one timestamp, and the fields filled at claim and
            // completion start empty or zero.
            var now = _clock().ToString("O");
            var job = new WirelessReceiptPrintJob(
                Guid.NewGuid().ToString("N"), request.RequestId, request.SourceDeviceId, request.CounterId,
                request.OrderId, request.Copies, request.ExpectedAmount, transactionId, fingerprint,
                "queued", now, now, "", 0, "");
            state.Jobs.Add(job);
            Save(state);
            return job;
        }
    }

    /// <summary>
    /// Lookup is scoped to the source device, so another device's job id returns null.
    /// </summary>
    public WirelessReceiptPrintJob? Find(string jobId, string sourceDeviceId)
    {
        lock (_sync)
        {
            var state = Read();
            if (Expire(state)) Save(state);
            return state.Jobs.FirstOrDefault(j => j.JobId == jobId && j.SourceDeviceId == sourceDeviceId);
        }
    }

    public WirelessReceiptPrintJob? FindByRequest(string requestId, string sourceDeviceId)
    {
        lock (_sync)
        {
            var state = Read();
            if (Expire(state)) Save(state);
            return state.Jobs.FirstOrDefault(j => j.RequestId == requestId && j.SourceDeviceId == sourceDeviceId);
        }
    }

    public WirelessReceiptPrintJob? Claim(string counterId, string secret)
    {
        lock (_sync)
        {
            var state = Read();
            // Authentication comes first, so a wrong secret throws without persisting any expiry.
            RequireWorker(state, counterId, secret);
            var changed = Expire(state);
            var index = state.Jobs.FindIndex(j => j.CounterId == counterId && j.Status == "queued");
            if (index < 0)
            {
                if (changed) Save(state);
                return null;
            }
            // The 24 random bytes become a 48-character hex token, and the new update time
            // restarts the 90-second printing window in Expire.
            var job = state.Jobs[index] with
            {
                Status = "printing", ClaimToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)),
                UpdatedAtUtc = _clock().ToString("O")
            };
            state.Jobs[index] = job;
            Save(state);
            return job;
        }
    }

    /// <summary>
    /// For a job of 2 copies, accepted with 2, failed with 0 and uncertain with 0 to 2 are valid,
    /// while accepted with 1 throws. Expire is not run here.
    /// </summary>
    public WirelessReceiptPrintJob Complete(string jobId, WirelessReceiptPrintAck ack)
    {
        lock (_sync)
        {
            var state = Read();
            RequireWorker(state, ack.CounterId, ack.WorkerSecret);
            var index = state.Jobs.FindIndex(j => j.JobId == jobId && j.CounterId == ack.CounterId);
            if (index < 0) throw new KeyNotFoundException("영수증 작업을 찾을 수 없습니다.");
            var job = state.Jobs[index];
            // An empty token means the job was never claimed, so a queued job cannot be completed.
            if (job.ClaimToken.Length == 0 || !FixedEquals(job.ClaimToken, ack.ClaimToken))
                throw new UnauthorizedAccessException("영수증 작업 인수 키가 일치하지 않습니다.");
            if (ack.Status is not ("accepted" or "failed" or "uncertain") ||
                ack.SubmittedCopies is < 0 || ack.SubmittedCopies > job.Copies ||
                (ack.Status == "accepted" && ack.SubmittedCopies != job.Copies) ||
                (ack.Status == "failed" && ack.SubmittedCopies != 0))
                throw new ArgumentException("영수증 출력 결과가 올바르지 않습니다.");
            // Accepted and failed are final, and later acks return the stored job unchanged. An
            // uncertain job can still be overwritten.
            if (job.Status is "accepted" or "failed") return job;
            job = job with
            {
                Status = ack.Status, SubmittedCopies = ack.SubmittedCopies,
                Message = InputSecurity.NormalizePlainText(ack.Message, 240, false),
                UpdatedAtUtc = _clock().ToString("O")
            };
            state.Jobs[index] = job;
            Save(state);
            return job;
        }
    }

    /// <summary>
    /// Returns true when any job changed, so callers save only then. The comparisons are strict: a
    /// job created exactly 120 seconds ago stays queued, and at 121 seconds it fails. A printing
    /// job is measured from its last update, which Claim sets.
    /// </summary>
    private bool Expire(State state)
    {
        var changed = false;
        var now = _clock();
        for (var i = 0; i < state.Jobs.Count; i++)
        {
            var job = state.Jobs[i];
            if (job.Status == "queued" &&
                now - DateTime.Parse(job.CreatedAtUtc).ToUniversalTime() > TimeSpan.FromMinutes(2))
            {
                state.Jobs[i] = job with
                {
                    Status = "failed", Message = "카운터가 작업을 받지 못했습니다. 출력은 시작되지 않았습니다.",
                    UpdatedAtUtc = now.ToString("O")
                };
                changed = true;
                continue;
            }
            if (job.Status == "printing" &&
                now - DateTime.Parse(job.UpdatedAtUtc).ToUniversalTime() > TimeSpan.FromSeconds(90))
            {
                state.Jobs[i] = job with
                {
                    Status = "uncertain", Message = "카운터 응답이 없어 출력 여부를 확인할 수 없습니다. 프린터를 확인한 후 다시 요청해 주세요.",
                    UpdatedAtUtc = now.ToString("O")
                };
                changed = true;
            }
        }
        return changed;
    }

    private State Read()
    {
        // A missing file yields an empty state, and nothing is written until a Save.
        if (!File.Exists(_path)) return new State([], new(StringComparer.OrdinalIgnoreCase));
        var state = JsonSerializer.Deserialize<State>(File.ReadAllText(_path), Json) ??
            throw new InvalidDataException("영수증 작업 저장소를 읽지 못했습니다.");
        // The deserialized dictionary compares keys ordinally, so it is rebuilt case-insensitively
        // to match counter ids regardless of casing.
        return state with { WorkerHashes = new(state.WorkerHashes, StringComparer.OrdinalIgnoreCase) };
    }

    private void Save(State state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // A unique temporary name beside the target keeps the move in the same directory and keeps
        // concurrent writers from colliding.
        var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, state, Json);
                // Flushing to disk before the move ensures the file that replaces the store
                // already holds the complete JSON.
                stream.Flush(true);
            }
            File.Move(temporary, _path, overwrite: true);
        }
        finally
        {
            // The temporary file still exists only if serializing or moving failed.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private static void RequireWorker(State state, string counterId, string secret)
    {
        if (!state.WorkerHashes.TryGetValue(counterId, out var hash) ||
            !FixedEquals(hash, Hash(secret ?? "")))
            throw new UnauthorizedAccessException("카운터 작업 인증이 필요합니다.");
    }

    private static void RequireId(string value)
    {
        // An id must be 1 to 120 characters, not all whitespace, with no control characters.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 120 || value.Any(char.IsControl))
            throw new ArgumentException("식별정보가 올바르지 않습니다.");
    }

    private static void RequireSecret(string value)
    {
        // A secret of 47 or 129 characters is rejected.
        if (value is null || value.Length is < 48 or > 128)
            throw new ArgumentException("카운터 작업 키가 올바르지 않습니다.");
    }

    /// <summary>
    /// Only this uppercase SHA-256 hex of a secret is stored, never the secret itself.
    /// </summary>
    private static string Hash(string value) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// A null on either side gives false, and byte arrays of different lengths compare unequal.
    /// </summary>
    private static bool FixedEquals(string left, string right) =>
        left is not null && right is not null &&
        CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(left), System.Text.Encoding.UTF8.GetBytes(right));

    /// <summary>
    /// Serialized under Web naming as "jobs" and "workerHashes".
    /// </summary>
    private sealed record State(List<WirelessReceiptPrintJob> Jobs, Dictionary<string, string> WorkerHashes);
}
