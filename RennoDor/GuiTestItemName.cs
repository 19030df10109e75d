/*
 * Test item names, taking implicit values 0 to 26 in declaration order.
 */
namespace RennoDor
{
    public enum GuiTestItemName
    {
        ReadIcInfor,
        BurnTestCode_Atm2,
        BurnTestCode,
        /// <summary>
        /// These values do not line up with ItemTopic's. For example, CrystalTrim is 3 here, while
        /// TesterXtalCalibration is 12 there.
        /// </summary>
        CrystalTrim,
        FrequencyOffset,
        Tx,
        Rx,
        Gyro,
        TemperatureCalibration,
        PV,
        Check32kCrystal,
        WukeUpRx,
        GetExternalNvds,
        BurnNvmFile,
        BurnFwNvds,
        TestFwFunctionWork,
        CurrentTest,
        BurnCalData,
        ExternalNvdsFinished,
        FixedSydneyBattery,
        SydneyHwOtpConfig,
        ExternalProcess,
        BurnAtm33Otp,
        CheckBbAddress,
        CheckBbAddressAfterBootOn,
        WritePrivateKey,
        BurnSecJrnlFile

    }
}
