using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using Npgsql;

namespace ElbeDex;

/// <summary>
/// 單一 IoT 相關做成物在平面圖上的配置快照。
/// </summary>
/// <param name="PlacementId">配置資料唯一識別碼。</param>
/// <param name="DeviceId">裝置唯一識別碼。</param>
/// <param name="DeviceName">做成物名稱。</param>
/// <param name="DeviceLabel">做成物標籤。</param>
/// <param name="DeviceKind">做成物型別。</param>
/// <param name="LocationId">配置所在位置識別碼。</param>
/// <param name="RoomId">配置所在房間識別碼。</param>
/// <param name="RoomName">配置所在房間名稱。</param>
/// <param name="SeatNumber">要對應的座位編號。</param>
/// <param name="SpaceName">配置所在區域名稱。</param>
/// <param name="Left">平面圖左座標。</param>
/// <param name="Top">平面圖上座標。</param>
/// <param name="Width">顯示寬度。</param>
/// <param name="Height">顯示高度。</param>
/// <param name="CreatedAtUtc">建立時間 UTC。</param>
/// <param name="UpdatedAtUtc">更新時間 UTC。</param>
/// <param name="DoorOpenDetectionEnabled">是否啟用門開偵測。</param>
/// <param name="DoorClosedDetectionEnabled">是否啟用門關偵測。</param>
/// <param name="MappedSeatNumbers">已匹配的座位編號列表。</param>
public sealed record IotDevicePlacementSnapshot(
    string PlacementId,
    string DeviceId,
    string DeviceName,
    string DeviceLabel,
    string DeviceKind,
    string LocationId,
    string RoomId,
    string RoomName,
    string SeatNumber,
    string SpaceName,
    double Left,
    double Top,
    double Width = 74,
    double Height = 54,
    string CreatedAtUtc = "",
    string UpdatedAtUtc = "",
    bool DoorOpenDetectionEnabled = true,
    bool DoorClosedDetectionEnabled = false,
    List<string>? MappedSeatNumbers = null);

/// <summary>
/// 單一 IoT 相關做成物的定時排程快照。
/// </summary>
/// <param name="ScheduleId">排程唯一識別碼。</param>
/// <param name="DeviceId">裝置唯一識別碼。</param>
/// <param name="DeviceName">做成物名稱。</param>
/// <param name="DeviceLabel">做成物標籤。</param>
/// <param name="DeviceKind">做成物型別。</param>
/// <param name="IsEnabled">是否啟用。</param>
/// <param name="RepeatDaily">是否每日重複。</param>
/// <param name="ExecuteAtLocalTime">要求執行的本機時間。</param>
/// <param name="PowerState">要求的電源狀態。</param>
/// <param name="TargetTemperature">要求的目標溫度。</param>
/// <param name="AirMode">要求的空調模式。</param>
/// <param name="FanMode">要求的風速模式。</param>
/// <param name="LastExecutedAtUtc">上次實際執行時間 UTC。</param>
/// <param name="LastError">上次執行錯誤訊息。</param>
/// <param name="CreatedAtUtc">建立時間 UTC。</param>
/// <param name="UpdatedAtUtc">更新時間 UTC。</param>
/// <param name="IrSignalNumber">要執行的紅外線訊號編號。</param>
public sealed record IotDeviceScheduleSnapshot(
    string ScheduleId,
    string DeviceId,
    string DeviceName,
    string DeviceLabel,
    string DeviceKind,
    bool IsEnabled = true,
    bool RepeatDaily = false,
    string ExecuteAtLocalTime = "",
    string PowerState = "",
    double TargetTemperature = 0,
    string AirMode = "",
    string FanMode = "",
    string LastExecutedAtUtc = "",
    string LastError = "",
    string CreatedAtUtc = "",
    string UpdatedAtUtc = "",
    int IrSignalNumber = 0);
