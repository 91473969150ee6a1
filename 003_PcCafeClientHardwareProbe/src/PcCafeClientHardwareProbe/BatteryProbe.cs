using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ElbeDex;
using HidSharp;

namespace PcCafeClientHardwareProbe
{
    /// <summary>
    /// The --battery mode: reads the VXE wireless mouse over HID and prints one line of JSON, a
    /// ClientBatterySnapshot, which the seat client parses. No device gives an empty device list.
    /// </summary>
    internal static class BatteryProbe
    {
        internal static int Run()
        {
            try
            {
                var devices = new List<BatteryDevice>();
                foreach (var hid in DeviceList.Local.GetHidDevices())
                {
                    BatteryDevice device = null;
                    try
                    {
                        device = Read(hid);
                    }
                    catch
                    {
                        // One device that fails to open or answer must not stop the others.
                    }

                    // A mouse can expose its data page on more than one interface; it is listed once.
                    if (device != null && devices.All(item => item.DeviceId != device.DeviceId))
                    {
                        devices.Add(device);
                    }
                }

                var snapshot = new ClientBatterySnapshot(DateTime.UtcNow, devices);
                Console.WriteLine(JsonSerializer.Serialize(snapshot, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
                Console.Out.Flush();
                return 0;
            }
            catch
            {
                return 1;
            }
        }

        private static BatteryDevice Read(HidDevice hid)
        {
            var vendor = (ushort)hid.VendorID;
            var product = (ushort)hid.ProductID;
            if (!VxeBatteryProtocol.Supports(vendor, product))
            {
                return null;
            }

            var inputLength = hid.GetMaxInputReportLength();
            var outputLength = hid.GetMaxOutputReportLength();
            var usages = hid.GetReportDescriptor().DeviceItems.SelectMany(item => item.Usages.GetAllValues());
            if (!usages.Any(usage => VxeBatteryProtocol.SupportsDataInterface(vendor, product, (int)(usage >> 16), (int)(usage & 0xFFFF), inputLength, outputLength)))
            {
                return null;
            }

            HidStream stream;
            if (!hid.TryOpen(out stream))
            {
                return null;
            }

            using (stream)
            {
                stream.ReadTimeout = 1000;
                // A receiver whose mouse is switched off or out of range answers "offline".
                if (!VxeBatteryProtocol.Online(Ask(stream, VxeBatteryProtocol.Connection, outputLength, inputLength)))
                {
                    return null;
                }

                var name = VxeBatteryProtocol.Model(Ask(stream, VxeBatteryProtocol.Identity, outputLength, inputLength)) ?? hid.GetProductName();
                int percent;
                bool charging;
                int? millivolts;
                if (BatteryDevicePolicy.IsKnownWired(name)
                    || !VxeBatteryProtocol.TryBattery(Ask(stream, VxeBatteryProtocol.Battery, outputLength, inputLength), out percent, out charging, out millivolts))
                {
                    return null;
                }

                string serial;
                try
                {
                    serial = hid.GetSerialNumber();
                }
                catch
                {
                    serial = "";
                }

                // The id is a stable hash of the USB ids and serial, in the lowercase hex the reader accepts.
                string id;
                using (var sha = SHA256.Create())
                {
                    id = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Format("vxe:{0:x4}:{1:x4}:{2}", vendor, product, serial)))).Replace("-", "").ToLowerInvariant();
                }

                return new BatteryDevice(
                    id,
                    name,
                    "mouse",
                    VxeBatteryProtocol.IsWired(vendor, product) ? "usb" : "receiver",
                    percent,
                    Charging: charging,
                    Power: "rechargeable",
                    Source: "vxe-compx",
                    Millivolts: millivolts);
            }
        }

        /// <summary>Sends one request and returns the first valid reply to it, or null on timeout.</summary>
        private static byte[] Ask(HidStream stream, byte command, int outputLength, int inputLength)
        {
            stream.Write(VxeBatteryProtocol.Request(command, outputLength));
            var buffer = new byte[inputLength];
            // Other input reports (mouse movement) can come first; up to eight are skipped.
            for (var attempt = 0; attempt < 8; attempt += 1)
            {
                int count;
                try
                {
                    count = stream.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException)
                {
                    return null;
                }

                if (VxeBatteryProtocol.Valid(buffer, count, command))
                {
                    Array.Resize(ref buffer, count);
                    return buffer;
                }
            }

            return null;
        }
    }
}
