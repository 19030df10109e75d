/*
 * Holds two PEM file paths read from XML. From them it derives whether secure debug is in use and
 * which file to use once the device is programmed.
 */
namespace RennoDor
{
    using Belrelin.Common;
    using Belrelin.MPTool;
    using System.ComponentModel;
    using System.Windows;
    using System.Xml.Schema;
    using System.Xml.Serialization;

    public class CliGlobalSecureDebug
    {
        /// <summary>
        /// Because of DefaultValue(""), an empty path is left out of the written XML, and so is
        /// null.
        /// </summary>
        [XmlElement("pemfile"), DefaultValue("")]
        public string pemfile;
        [XmlElement("programmed_pemfile"), DefaultValue("")]
        public string programmed_pemfile;

        [XmlIgnore]
        public bool is_using_secure_debug =>
            !string.IsNullOrEmpty(this.pemfile);

        [XmlIgnore]
        public bool is_using_secure_debug_after_programmed =>
            (!string.IsNullOrEmpty(this.pemfile) || !string.IsNullOrEmpty(this.programmed_pemfile));

        /// <summary>
        /// Prefers programmed_pemfile and falls back to pemfile when it is null or empty, so
        /// programmed "" with pemfile a.pem gives a.pem.
        /// </summary>
        [XmlIgnore]
        public string runtime_programmed_pemfile =>
            (!string.IsNullOrEmpty(this.programmed_pemfile) ? this.programmed_pemfile : this.pemfile);
    }
}
