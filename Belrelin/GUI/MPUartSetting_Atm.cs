using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Belrelin.GUI
{
    /// <summary>
    /// UART pins the test code of a device uses; 0 keeps the test code's default.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class MPUartSetting_Atm : MPUartSetting
    {
        [DisplayName, Display(Order = 0), Browsable(true)]
        public byte Tx { get; set; }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public byte Rx { get; set; }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public byte Cts { get; set; }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public byte Rts { get; set; }

        public void Update()
        {
        }

        public override string ToString()
        {
            return $"TX {Tx}, RX {Rx}, CTS {Cts}, RTS {Rts}";
        }
    }

    /// <summary>
    /// UART pins of the test code of an ATM33/ATM34 device.
    /// </summary>
    public class MPUartSetting_Atm33 : MPUartSetting_Atm
    {
    }

    /// <summary>
    /// UART pins of the test code of an ATM2x/ATM3x device.
    /// </summary>
    public class MPUartSetting_Atmx2 : MPUartSetting_Atm
    {
    }
}
