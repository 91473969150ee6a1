/*
 * Holds immutable tuning values for relay reconnection and automatic operation; every property has
 * a default and can be overridden with an object initializer or a with expression.
 */
namespace ElbeDex;

/// <summary>
/// 재접속·자동운영 정책 튜닝값.
/// 불변(init).
/// </summary>
internal sealed record ResumableVncRelayOptions
{
    public TimeSpan ResumeWindow { get; init; } = TimeSpan.FromMinutes(5);
    public TimeSpan? Lifetime { get; init; } = null;
    public TimeSpan ViewerAcceptTimeout { get; init; } = TimeSpan.FromSeconds(60);
    public TimeSpan HandshakeTimeout { get; init; } = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Defaults to four delays of 1, 2, 3 and 5 seconds.
    /// </summary>
    public IReadOnlyList<TimeSpan> RetryDelays { get; init; } = [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(5)];
    public int MaxQuickFailures { get; init; } = 5;
    public TimeSpan QuickFailure { get; init; } = TimeSpan.FromSeconds(5);
    public int MaxResumes { get; init; } = 50;
    /// <summary>
    /// 16 * 1024 * 1024 = 16,777,216 bytes.
    /// </summary>
    public int MaxCutTextBytes { get; init; } = 16 * 1024 * 1024;
    /// <summary>
    /// The L suffix computes the product as long: 134,217,728 bytes.
    /// </summary>
    public long MaxRectBytes { get; init; } = 128L * 1024 * 1024;
}
