namespace ElbeDex
{
    /// <summary>IoT 서버 코어 SmartThings 장치 명령 요청.</summary>
    public sealed record IotServerCoreSmartThingsDeviceCommandRequest(
        SmartThingsOAuthTokenSnapshot Token,
        string DeviceId,
        IReadOnlyList<SmartThingsDeviceCommandSnapshot> Commands);

    /// <summary>IoT 서버 코어 SmartThings 확인 요청.</summary>
    public sealed record IotServerCoreSmartThingsConfirmationRequest(
        string ConfirmationUrl);
}
