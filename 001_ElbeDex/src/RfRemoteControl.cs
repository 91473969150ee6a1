/*
 * Pulse limits for RF learning, eight button ids in on/off pairs for power, fan, light and
 * fan-light, and two connection type strings.
 */
using System.Text.Json.Serialization;

namespace ElbeDex;

public static class RfLearningPulseLimits
{
    /// <summary>
    /// The default minimum of 100 leaves a range of 100 to 1024.
    /// </summary>
    public const int DefaultMinimum = 100;
    public const int Maximum = 1024;
}

public static class RfRemoteButtonIds
{
    public const string PowerOn = "power-on";
    public const string PowerOff = "power-off";
    public const string FanOn = "fan-on";
    public const string FanOff = "fan-off";
    public const string LightOn = "light-on";
    public const string LightOff = "light-off";
    public const string FanLightOn = "fan-light-on";
    public const string FanLightOff = "fan-light-off";
}

public static class RfBoardConnectionTypes
{
    public const string Usb = "usb";
    public const string WiFi = "wifi";
}
