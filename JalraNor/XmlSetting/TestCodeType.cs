/*
 * Enumerates two test code kinds, Atm and RamCode, valued 0 and 1.
 */
using JalraNor.XmlSetting;
using System.Xml.Serialization;

namespace JalraNor.XmlSetting
{
    public enum TestCodeType
    {
        Atm,
        RamCode
    }
}
