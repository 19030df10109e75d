/*
 * Router choices for FTDI control and programming, plus NVDS tag numbers.
 */
namespace Belrelin.Lib
{
	public enum FtdiControlRouterType
	{
		NotSet,
		CLib,
		Ftd2xxDll
	}

	/// <summary>
	/// Tags carry explicit, non-contiguous numbers, and CALI (188) is declared after CUST_CFG
	/// (189). Declaration order is therefore not numeric order.
	/// </summary>
	public enum NvdsTags
	{
		BDADDR = 1,
		DEVNAME = 2,
		ADVCRT = 6,
		ADVDAT = 11,
		SLEEPEN = 17,
		WAKEUPEN = 18,
		MPR_XTAL_CAP = 174,
		PMU_WKUP = 183,
		ATE = 184,
		CUST_CFG = 189,
		CALI = 188,
		XTAL_CAL = 194,
		TIMESTAMP = 210,
		GYRO_CALIBRATION = 212,
		TEMPERATURE_CALI = 214,
		LOCK_FACTORY_DATA = 224
	}

	public enum ProgrammingRouterType
	{
		NotSet,
		CLib,
		UartLoader
	}
}
