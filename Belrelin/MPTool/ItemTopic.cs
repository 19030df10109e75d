/*
 * Programming and test steps, each tagged with a short Description label that often differs from
 * the member name. Members take implicit values counting up from 0 in declaration order. Inserting
 * a member in the middle therefore shifts the value of every later member. Invalid_Topic stays in
 * the last position.
 */
using System.ComponentModel;
using static RennoDor.MPTools;

namespace Belrelin.MPTool
{
    public enum ItemTopic
    {
        [Description("Burn_FW_NVDS")] Programming_FW_NVDS,
        [Description("Burn_FW")] Programming_FW,
        [Description("Burn_NVDS")] Programming_NVDS,
        [Description("TX_1M")] Tester_TX_1M,
        [Description("TX_2M")] Tester_TX_2M,
        /// <summary>
        /// The S2 and S8 members are labelled 500 and 125, while 1M and 2M keep their own names.
        /// The RX and FOS groups below follow the same pattern.
        /// </summary>
        [Description("TX_500")] Tester_TX_S2,
        [Description("TX_125")] Tester_TX_S8,
        [Description("RX_1M")] Tester_RX_1M,
        [Description("RX_2M")] Tester_RX_2M,
        [Description("RX_500")] Tester_RX_S2,
        [Description("RX_125")] Tester_RX_S8,
        [Description("Burn Test Code")] DownloadTestCode,
        [Description("Crystal Trim")] TesterXtalCalibration,
        [Description("Test VBat")] TestVBat,
        [Description("FOS_1M")] Tester_FOS_1M,
        [Description("FOS_2M")] Tester_FOS_2M,
        [Description("FOS_500")] Tester_FOS_S2,
        [Description("FOS_125")] Tester_FOS_S8,
        [Description("Burn_Nvm_File")] Programming_NVM_File,
        /// <summary>
        /// Programming_Otp is labelled Burn_CAL_Data, which differs from its name.
        /// </summary>
        [Description("Burn_CAL_Data")] Programming_Otp,
        [Description("Check&Fix_OTP")] Check_And_Fix_Otp,
        [Description("Conn_Test")] Tester_Func_Conn,
        [Description("Adv_Test")] Tester_Func_Adv,
        [Description("HW_Bit_Change")] HW_Bit_Change,
        [Description("Check_32K_Crystal")] Check_32K_Crystal,
        [Description("WuRx_Test")]WuRx_Test,
        [Description("Init_Testing")] Init_Testing,
        [Description("Final_Action")] Final_Action,
        [Description("Check_IC_Infor")] Check_IC_Infor,
        [Description("Get_External_NVDS")] Get_External_NVDS,
        [Description("Notify_NVDS_Used")] Notify_NVDS_Used,
        [Description("PV_Test")] Tester_PV,
        [Description("Gyro_Test")] Tester_Gyro,
        [Description("Temperature_Cali")] TemperatureCali,
        [Description("Current_Test")] Tester_Current,
        [Description("Current_Test_Wait")] Tester_Current_Wait,
        /// <summary>
        /// Five numbered external test slots, with values 36 to 40.
        /// </summary>
        [Description("External_Test1")] External_Test1,
        [Description("External_Test2")] External_Test2,
        [Description("External_Test3")] External_Test3,
        [Description("External_Test4")] External_Test4,
        [Description("External_Test5")] External_Test5,
        [Description("Atm33_OTP")] Atm33_OTP,
        [Description("Check_BD_address")] CheckBdAddress,
        [Description("Check_BD_address_boot")] CheckBdAddressAfterBootOn,
        [Description("Write_Private_Key")] WritePrivateKey,
        [Description("Burn_SecJrnl_File")] BurnSecJrnlFile,
        /// <summary>
        /// Its value, 46, equals the number of topics declared before it. Adding a topic above it
        /// raises that value by one.
        /// </summary>
        [Description("Invalid_Topic")] Invalid_Topic,//Placeholder for next new topic
    }
}
