using NLog;
using Belrelin.Common;
using YamlDotNet.Serialization;
using Belrelin.DI;

namespace Belrelin.Lib
{
        /// <summary>
        /// Wraps one atm34_xtal_cal value; the private constructor means instances come only from
        /// create_new or load_from_bytes, so xtal_cal is never left null by them.
        /// </summary>
        public class Atm34XtalCalHelper
        {
        public atm34_xtal_cal xtal_cal { get; private set; } = null;

        private Atm34XtalCalHelper() { }

        /// <summary>
        /// Creates a new instance of the Atm34XtalCalHelper class.
        /// </summary>
        /// <returns>A new instance of the Atm34XtalCalHelper class.</returns>
        public static Atm34XtalCalHelper create_new()
        {
            var helper = new Atm34XtalCalHelper();
            helper.xtal_cal = new atm34_xtal_cal();
            return helper;
        }

        /// <summary>
        /// Creates a new instance of the Atm34XtalCalHelper class and initializes it with the given byte array.
        /// </summary>
        /// <param name="data">The byte array to initialize the Atm34XtalCalHelper instance with.</param>
        /// <returns>A new instance of the Atm34XtalCalHelper class initialized with the given byte array.</returns>
        public static Atm34XtalCalHelper load_from_bytes(byte[] data)
        {
            var helper = new Atm34XtalCalHelper();
            // The byte layout of data must match what get_bytes produces through the same
            // DataConverter, so a load and save round trip keeps the value.
            helper.xtal_cal = DataConverter.FromBytes<atm34_xtal_cal>(data);
            return helper;
        }

        /// <summary>
        /// Retrieves the bytes of the xtal_cal object.
        /// </summary>
        /// <returns>The bytes of the xtal_cal object.</returns>
        public byte[] bytes
        {
            get
            {
                return DataConverter.ToBytes(xtal_cal);
            }
        }
    }
}
