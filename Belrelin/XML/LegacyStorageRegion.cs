/*
 * Maps the XML values "OTP" and "Flash" to Persistent and Volatile.
 */
using System.Xml.Serialization;

namespace Belrelin.XML
{
    public enum LegacyStorageRegion
    {
        [XmlEnum("OTP")]    Persistent,
        [XmlEnum("Flash")]  Volatile,
    }
}
