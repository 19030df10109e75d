// Stand-in for the FTDI D2XX managed wrapper (FtdiDevice, Ftd2xx, FtdiDeviceChannelHelper,
// FtdiHelper) that the DLB power path uses when a board has no mfg firmware. No USB is used: the
// FTDI chips are the boards of the native board stand-in (stubs/board): the ids listed in
// boards.txt of its state folder ($MPTOOL_BOARD_DIR, default "board_state" beside the exe), each
// with serial "DLB<id>". Channel A's output pins are the "pins" value of dev<id>/dut.ini, the same
// byte that Atm_FtdiPinControl drives, and "power" is 1 while VBAT, EN2 and EN1 are all high.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Belrelin.Lib
{
    public class FtdiChannel
    {
        public string Name;
        public string IniFile;
    }

    public class FtdiDevice
    {
        public string FullSerial;
        public Dictionary<string, FtdiChannel> Channels = new Dictionary<string, FtdiChannel>();
    }

    /// <summary>
    /// The driver: lists the devices and reads and writes the output pins of a channel.
    /// </summary>
    public class Ftd2xx
    {
        private static string state_dir()
        {
            string dir = Environment.GetEnvironmentVariable("MPTOOL_BOARD_DIR");
            return string.IsNullOrEmpty(dir) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "board_state") : dir;
        }

        public List<FtdiDevice> list_devices()
        {
            var devices = new List<FtdiDevice>();
            string boards = Path.Combine(state_dir(), "boards.txt");
            if (!File.Exists(boards))
            {
                return devices;
            }
            foreach (string id in File.ReadAllText(boards).Split(new[] { ' ', '\t', '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string ini = Path.Combine(state_dir(), "dev" + id, "dut.ini");
                if (id.StartsWith("#") || !File.Exists(ini))
                {
                    continue;
                }
                var device = new FtdiDevice { FullSerial = "DLB" + id };
                device.Channels["A"] = new FtdiChannel { Name = "A", IniFile = ini };
                devices.Add(device);
            }
            return devices;
        }

        public byte read_pins(FtdiChannel channel)
        {
            string line = File.ReadAllLines(channel.IniFile).FirstOrDefault(l => l.StartsWith("pins="));
            return line == null ? (byte)0 : (byte)Convert.ToInt32(line.Substring(5).Trim(), line.Contains("0x") ? 16 : 10);
        }

        public void write_pins(FtdiChannel channel, byte value)
        {
            var lines = File.ReadAllLines(channel.IniFile).Where(l => !l.StartsWith("pins=") && !l.StartsWith("power=")).ToList();
            lines.Add("pins=" + value);
            lines.Add("power=" + ((value & 0x38) == 0x38 ? 1 : 0));
            File.WriteAllLines(channel.IniFile, lines);
        }
    }

    public class FtdiDeviceChannelHelper
    {
        private readonly FtdiChannel _channel;
        private readonly byte _output_mask;
        private readonly Ftd2xx _ftd2xx;

        public FtdiDeviceChannelHelper(FtdiChannel channel, byte output_mask, Ftd2xx ftd2xx)
        {
            _channel = channel;
            _output_mask = output_mask;
            _ftd2xx = ftd2xx ?? new Ftd2xx();
        }

        public void set_output_pin(int bit, bool high)
        {
            if ((_output_mask & (1 << bit)) == 0)
            {
                throw new ArgumentException("Pin " + bit + " is not an output of channel " + _channel.Name);
            }
            byte value = _ftd2xx.read_pins(_channel);
            value = high ? (byte)(value | (1 << bit)) : (byte)(value & ~(1 << bit));
            _ftd2xx.write_pins(_channel, value);
        }
    }

    public class FtdiHelper
    {
        private readonly Ftd2xx _ftd2xx = new Ftd2xx();

        /// <summary>
        /// Finds the FTDI chip of the DLB board with this device id.
        /// </summary>
        public DlbDevice find_device_by_dlb_serial(ushort devid)
        {
            foreach (FtdiDevice device in _ftd2xx.list_devices())
            {
                if (device.FullSerial == "DLB" + devid)
                {
                    return new DlbDevice(device, _ftd2xx);
                }
            }
            throw new ArgumentException("No FTDI device for DLB " + devid);
        }
    }
}
