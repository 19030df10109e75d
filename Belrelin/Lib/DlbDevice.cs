/*
 * Drives the power, enable, boot and reset lines of a board through five output pins (bits 3 to 7)
 * on channel "A" of an FTDI device. Every pin call goes through a channel helper that is built
 * lazily on first use and then cached. power_on and power_off are fixed, blocking sequences with
 * waits between the rails. ftdi_control runs a whitespace-separated script of pin commands and
 * millisecond waits, in order.
 */
using System;
using System.Threading;

namespace Belrelin.Lib
{
    /// <summary>
    /// Controls power, reset, and boot pins of a DLB device via Ftd2xx (FTDI USB-GPIO).
    /// Channel A is used for power control pins.
    /// </summary>
    public class DlbDevice
    {

        private readonly FtdiDevice _device;
        private readonly Ftd2xx _ftd2xx;

        private FtdiDeviceChannelHelper _channel_helper = null;
        /// <summary>
        /// The helper is built on first access, so a device without channel "A" can still be
        /// constructed and only throws ArgumentException at its first pin call. If that throws, the
        /// field stays null and the next call tries again.
        /// </summary>
        private FtdiDeviceChannelHelper channel_helper
        {
            get
            {
                if (_channel_helper == null)
                {
                    if (!_device.Channels.ContainsKey(POWER_CONTROL_CHANNEL)) throw new ArgumentException("Power control channel '" + POWER_CONTROL_CHANNEL + "' not found in device " + _device.FullSerial);
                    // _ftd2xx is passed on as given, which may be null because the constructor
                    // makes it optional.
                    _channel_helper = new FtdiDeviceChannelHelper(_device.Channels[POWER_CONTROL_CHANNEL], OUTPUT_MASK, _ftd2xx);
                }
                return _channel_helper;
            }
        }

        /// <summary>
        /// Channel A is connected to total 8 pins.
        /// A0: not_used
        /// A1: not_used
        /// A2: not_used
        /// A3: VBAT_EN
        /// A4: EN2 (VCCIO)
        /// A5: EN1 (LS_ON)
        /// A6: BBOOT
        /// A7: RESET
        /// </summary>
        public const string POWER_CONTROL_CHANNEL = "A";

        public const int VBAT_BIT = 3;
        public const int EN2_BIT = 4;
        public const int EN1_BIT = 5;
        public const int BBOOT_BIT = 6;
        public const int RESET_BIT = 7;
        /// <summary>
        /// 0b11111000 has bits 3 to 7 set, which are exactly VBAT_BIT through RESET_BIT, and leaves
        /// the unused pins 0 to 2 out. A new pin constant needs its bit added here too.
        /// </summary>
        public const byte OUTPUT_MASK = 0b11111000;

        public DlbDevice(FtdiDevice device, Ftd2xx ftd2xx = null)
        {
            _device = device;
            _ftd2xx = ftd2xx;
        }
        public void set_vbat_high() { channel_helper.set_output_pin(VBAT_BIT, true); }
        public void set_vbat_low() { channel_helper.set_output_pin(VBAT_BIT, false); }
        public void set_en2_high() { channel_helper.set_output_pin(EN2_BIT, true); } // VCCIO
        public void set_en2_low() { channel_helper.set_output_pin(EN2_BIT, false); }
        public void set_en1_high() { channel_helper.set_output_pin(EN1_BIT, true); } // LS_ON
        public void set_en1_low() { channel_helper.set_output_pin(EN1_BIT, false); }
        public void set_bboot_high() { channel_helper.set_output_pin(BBOOT_BIT, true); }
        public void set_bboot_low() { channel_helper.set_output_pin(BBOOT_BIT, false); }
        public void set_reset_high() { channel_helper.set_output_pin(RESET_BIT, true); }
        public void set_reset_low() { channel_helper.set_output_pin(RESET_BIT, false); }

        /// <summary>
        /// Raises VBAT, waits 50 ms, raises EN2, waits 450 ms, then raises EN1, blocking the
        /// calling thread for about 500 ms. BBOOT and RESET are left unchanged.
        /// </summary>
        public void power_on()
        {
            set_vbat_high();
            System.Threading.Thread.Sleep(50);
            set_en2_high();
            System.Threading.Thread.Sleep(450);
            set_en1_high();
        }

        /// <summary>
        /// Mirrors power_on: EN1 drops first and VBAT last, with the same 450 ms and 50 ms gaps.
        /// </summary>
        public void power_off()
        {
            set_en1_low();
            System.Threading.Thread.Sleep(450);
            set_en2_low();
            System.Threading.Thread.Sleep(50);
            set_vbat_low();
        }

        /// <summary>
        /// Example: "VBAT_H 50 EN2_H" sets VBAT, sleeps 50 ms, then sets EN2. Null or whitespace
        /// input does nothing. An unknown token throws ArgumentException after earlier tokens have
        /// already changed the pins.
        /// </summary>
        public void ftdi_control(string control_flow)
        {
            if (string.IsNullOrWhiteSpace(control_flow))
            {
                return;
            }

            // Interpret separated tokens as sequential commands.
            var tokens = control_flow.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var token in tokens)
            {
                int delayMs;
                // Numbers are checked before the switch, so any integer token is a wait in
                // milliseconds. A value of -1 is Timeout.Infinite and waits without end; other
                // negative values make Thread.Sleep throw.
                if (int.TryParse(token, out delayMs))
                {
                    System.Threading.Thread.Sleep(delayMs);
                    continue;
                }

                // Matching is case-insensitive, so "vbat_h" and "VBAT_H" are the same command.
                switch (token.ToUpperInvariant())
                {
                    case "VBAT_H":
                        set_vbat_high();
                        break;
                    case "VBAT_L":
                        set_vbat_low();
                        break;
                    case "EN2_H":
                    // The VCCIO and LS names are aliases for EN2 and EN1, matching the pin list
                    // above.
                    case "VCCIO_H":
                        set_en2_high();
                        break;
                    case "EN2_L":
                    case "VCCIO_L":
                        set_en2_low();
                        break;
                    case "EN1_H":
                    case "LS_H":
                        set_en1_high();
                        break;
                    case "EN1_L":
                    case "LS_L":
                        set_en1_low();
                        break;
                    case "BBOOT_H":
                        set_bboot_high();
                        break;
                    case "BBOOT_L":
                        set_bboot_low();
                        break;
                    case "RESET_H":
                        set_reset_high();
                        break;
                    case "RESET_L":
                        set_reset_low();
                        break;
                    default:
                        throw new ArgumentException("Unknown pin command token: '" + token + "'");
                }
            }
        }
    }
}
