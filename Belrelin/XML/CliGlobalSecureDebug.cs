using Belrelin.Common;
using Belrelin.DI;
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Belrelin.XML {
    /// <summary>
    /// Serialized as the secure_debug element of CliGlobalValue; only the two pem file paths are
    /// stored, the bool and string properties below are computed from them.
    /// </summary>
    public class CliGlobalSecureDebug {

        /// <summary>
        /// EN:use secure debug.If you change secure debug, please erase first.
        /// </summary>
        [XmlElement("pemfile")]
        [DefaultValue("")]
        public string pemfile;

        /// <summary>
        /// EN:after you program image use secure debug, it will generate a new key.Then you don't need to erase when you change secure debug.
        /// </summary>
        [XmlElement("programmed_pemfile")]
        [DefaultValue("")]
        public string programmed_pemfile;

        /// <summary>
        /// EN:check wheter secure debug is enable. But this value doesn't represent that secure debug is actually turned on.
        /// </summary>
        [XmlIgnore]
        public bool is_using_secure_debug {
            // True only when pemfile is set; a chip already programmed with programmed_pemfile
            // alone still reads false here.
            get => !String.IsNullOrEmpty(pemfile);
        }

        /// <summary>
        /// EN:Whether actually enable secure_debug. This property is related to the actual program.
        ///       E.g., After you program an image which uses secure debug from console, then pemfile + programmed_pemfile enable secure debug.
        ///            And you won't erase chip when you change the pemfile. 
        ///       
        /// </summary>
        [XmlIgnore]
        public bool is_using_secure_debug_after_programmed {
            // True when either file is set, so clearing pemfile leaves this true while
            // programmed_pemfile is still recorded.
            get => !String.IsNullOrEmpty(pemfile) || !String.IsNullOrEmpty(programmed_pemfile);
        }

        /// <summary>
        /// EN:Report the actual pemfile used in chip's OTP.
        /// </summary>
        [XmlIgnore]
        public string runtime_programmed_pemfile {
            // programmed_pemfile wins when set; otherwise pemfile, which may be null or empty if
            // neither is set.
            get => !String.IsNullOrEmpty(programmed_pemfile) ? programmed_pemfile : pemfile;
        }
    }
}
