/*
 * Builds and checks 17-byte HID report packets for a set of mice. Supports, IsWired and
 * SupportsDataInterface decide which devices and interfaces to use, Request builds a connection,
 * battery or identity query, and Online, Model or TryBattery read the reply. Each reply parser
 * first calls Valid. The class keeps no state.
 */
using System; using System.Text.RegularExpressions;
namespace PcCafeClientHardwareProbe;
internal static class VxeBatteryProtocol
{
    internal const byte ReportId = 8;
    internal const int PacketLength = 17;
    internal const byte Connection = 3;
    internal const byte Battery = 4;
    internal const byte Identity = 16;
    /// <summary>
    /// Only the listed vendor and product pairs match; an unlisted product under a listed vendor
    /// returns false.
    /// </summary>
    internal static bool Supports(ushort vendor, ushort product) { return (vendor == 0x3554 && (product == 0xf58a || product == 0xf58c || product == 0xf58d || product == 0xf58e || product == 0xf58f || product == 0xf505 || product == 0xfb12)) || (vendor == 0x373b && (product == 0x1085 || product == 0x1065 || product == 0x1066 || product == 0x1067 || product == 0x1068 || product == 0x1069 || product == 0x106a || product == 0x10c7 || product == 0x10c8 || product == 0x10c9 || product == 0x10ca || product == 0x10cb || product == 0x10cc || product == 0x11d2)); }
    internal static bool IsWired(ushort vendor, ushort product) { return vendor == 0x3554 ? product == 0xf58c || product == 0xf58f : vendor == 0x373b && (product == 0x1065 || product == 0x1066 || product == 0x10c7 || product == 0x10c8 || product == 0x11d2); }
    /// <summary>
    /// Accepts only vendor-defined usage page 0xFF02 or 0xFF04 with usage 2, and both report
    /// lengths must be between 17 and 64.
    /// </summary>
    internal static bool SupportsDataInterface(ushort vendor, ushort product, int page, int usage, int inputLength, int outputLength) { return Supports(vendor, product) && (page == 0xFF02 || page == 0xFF04) && usage == 2 && inputLength >= PacketLength && inputLength <= 64 && outputLength >= PacketLength && outputLength <= 64; }
    /// <summary>
    /// A null name is treated as empty and never matches; the match ignores case.
    /// </summary>
    internal static bool IsMouseName(string name) { return Regex.IsMatch(name ?? "", @"\bVXE\s+(?:Dragonfly\s+)?R1(?:\b|SE|PRO|ULTRA|NK)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant); }
    /// <summary>
    /// Byte 16 makes the first 17 bytes sum to 0x55, as Valid requires: for Battery (4) it is 0x49,
    /// and 8 + 4 + 0x49 = 0x55.
    /// </summary>
    internal static byte[] Request(byte command, int outputLength) { if (command != Connection && command != Battery && command != Identity) throw new ArgumentOutOfRangeException("command"); if (outputLength < PacketLength || outputLength > 64) throw new ArgumentOutOfRangeException("outputLength"); byte[] packet = new byte[outputLength]; packet[0] = ReportId; packet[1] = command; packet[16] = (byte)(0x4D - command); return packet; }
    /// <summary>
    /// Only the first 17 bytes are summed, and only the low byte of the sum is compared.
    /// </summary>
    internal static bool Valid(byte[] packet, int count, byte command) { if (packet == null || count < PacketLength || count > packet.Length || packet[0] != ReportId || packet[1] != command) return false; int sum = 0; for (int i = 0; i < PacketLength; i++) sum += packet[i]; return (sum & 0xFF) == 0x55; }
    /// <summary>
    /// The whole array length is passed as count, so a reply shorter than 17 bytes fails.
    /// </summary>
    internal static bool Online(byte[] packet) { return Valid(packet, packet == null ? 0 : packet.Length, Connection) && packet[6] == 1; }
    internal static string Model(byte[] packet) { if (!Valid(packet, packet == null ? 0 : packet.Length, Identity) || packet[6] != 2) return null; switch (packet[7]) { case 7: case 8: return "VXE R1 Pro"; case 27: case 28: case 34: return "VXE R1 Pro Max"; case 11: case 12: return "VXE R1"; case 29: case 30: return "VXE R1 SE"; case 31: case 32: case 116: return "VXE R1 SE+"; case 57: case 67: return "VXE R1 NK"; case 114: return "VXE R1 Ultra"; default: return null; } }
    /// <summary>
    /// Bytes 8 and 9 are a big-endian voltage kept only within 2000 to 5000, so 0x0F, 0xA0 gives
    /// 4000 mV; a reply with bytes 5 to 9 all zero is rejected.
    /// </summary>
    internal static bool TryBattery(byte[] packet, out int percent, out bool charging, out int? millivolts) { percent = 0; charging = false; millivolts = null; if (!Valid(packet, packet == null ? 0 : packet.Length, Battery) || packet[6] > 100 || packet[7] > 1) return false; if (packet[5] == 0 && packet[6] == 0 && packet[7] == 0 && packet[8] == 0 && packet[9] == 0) return false; percent = packet[6]; charging = packet[7] == 1; int value = (packet[8] << 8) | packet[9]; if (value >= 2000 && value <= 5000) millivolts = value; return true; }
}
