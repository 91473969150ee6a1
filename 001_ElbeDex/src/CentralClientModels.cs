using System.Text.Json.Serialization;

namespace ElbeDex;

/// <summary>
/// Optional members default to empty or neutral values (speed 1.0, no forced regeneration), so
/// callers can send text alone.
/// </summary>
public sealed record CentralTtsGenerateRequest(
    string Text,
    string VoiceId = "",
    string TextLanguage = "",
    double SpeedFactor = 1.0,
    bool ForceRegenerate = false,
    // 합성 엔진 선택: "" = auto(서버 기본=최선 모델), "qwen"=Qwen3-TTS(다국어·기본), "f5"=F5-TTS(한국어 UX).
    // 구버전 서버는 이 필드를 모르므로 ""(기본)로 두어 서버 기본+캐시 적중을 그대로 유지(호환).
    string Engine = "",
    // GPU 합성 모델 크기 선택: "" = auto/default(Qwen FlashAttention/1.7B, F5 large), "faster", "pro".
    string ModelSize = "");

public sealed record CentralTtsClonedProfileCreateRequest(
    string Name,
    string FileName,
    string AudioBase64,
    string Language = "ko",
    // 만드는 복제 엔진 지정: 기본 "qwen" = Qwen3-TTS(다국어), "f5" = F5-TTS(한국어·UX 우위).
    string Engine = "qwen",
    // F5-TTS 정확도/UX 입력: 참조오디오가 말한 내용의 대사 전문(authoring 시 1회 만들어 저장·이후 재사용 =
    // 매 합성 추가비용 0). adapter가 누락·짧을 때 Whisper로 자동전사해 보강(warning). Qwen·구버전 서버는 무시.
    string ReferenceText = "");

/// <summary>
/// Warning defaults to empty when the server sends none.
/// </summary>
public sealed record CentralTtsClonedProfileResult(
    CentralTtsVoiceSnapshot Profile,
    // 서버가 실제 복제에 쓴 참조 대사(클라가 넣었든 자동전사든) — 클라가 자기 copy에 저장해 다음 방문 전송을 면제
    string ReferenceText,
    // 전송값이 비어 Whisper로 자동전사했는지 — true면 클라가 그 값을 자기 copy에도 저장
    bool ReferenceTextTranscribed,
    // 어댑터 경고(예: 전사 불가로 빈기준 골격 복제됨 — 음색 누출 리스크; 좋은 sidecar 전송으로 해소)
    string Warning = "");

/// <summary>
/// Test synthesis request: carries only text, voice and language, with no engine, model size, speed
/// or regenerate options, so those stay at whatever the server applies.
/// </summary>
public sealed record CentralTtsTestGenerateRequest(
    string Text,
    string VoiceId = "",
    string TextLanguage = "");
