namespace ElbeDex;

/// <summary>
/// 서버 측 TTS 오디오 캐시 메타 표현입니다.
/// </summary>
public sealed record TtsAudioCacheMetaSnapshot(
    string Text,
    string VoiceId,
    string VoiceName,
    string Engine,
    string ModelSize,
    double Speed,
    string Source,
    string SourceDetail,
    string CreatedAtUtc,
    string TextLanguage = "ko");

/// <summary>
/// 공통 카운터 모니터링 응답의 실패를 상태 코드와 오류 코드로 표현하는 예외입니다.
/// </summary>
public sealed class CounterMonitoringException : InvalidOperationException
{
    /// <summary>
    /// Status and Code are stored apart from the message so callers can branch on the failure
    /// without parsing text; the message alone goes to the base exception.
    /// </summary>
    public CounterMonitoringException(int status, string code, string message)
        : base(message)
    {
        Status = status;
        Code = code;
    }

    public int Status { get; }

    public string Code { get; }
}

/// <summary>
/// 무선 결제 잠금 요청이 거부되었을 때 노출되는 안내 예외입니다.
/// </summary>
public sealed class WirelessPaymentLockRejectedException : InvalidOperationException
{
    /// <summary>
    /// Carries only a message, meant to be shown as guidance when the lock is refused; no status or
    /// code is kept.
    /// </summary>
    public WirelessPaymentLockRejectedException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// 카운터 화면에 표시되는 예보 한 날짜의 표시용 구조화 데이터입니다.
/// 세부 항목(날짜·요일·날씨 코드·상태 코드)마다 별개 속성으로 두어 화면이 항목을
/// 그대로 사용할 수 있습니다.
/// </summary>
public sealed record CounterWeatherForecastDaySnapshot(
    string Date,
    string DayOfWeekText,
    int WeatherCode,
    string ConditionCode,
    string ConditionText,
    string IconText,
    double? MinimumTemperatureCelsius,
    double? MaximumTemperatureCelsius,
    int? PrecipitationProbabilityPercent);
