/*
 * An XML-serialized settings object kept as a lazily created process-wide instance, made of three
 * groups: test, others and storage. SerializeLoad swaps in a deserialized object, and
 * SerializeSave writes whichever object it is given, so callers read Inst again after a load.
 * SetttingPropertyChangeEvent hooks a handler onto the groups and their direct child objects so
 * the setting page hears edits.
 */
using Belrelin.Lib;
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace Belrelin.GUI
{
    /// <summary>
    /// The settings of the MP flow and the setting page: test items, storage and other options.
    /// One shared instance; SerializeLoad replaces it with the contents of a config file.
    /// </summary>
    [Serializable]
    public sealed class MPSetting
    {
        [DisplayName]
        [Browsable(false)]
        public MPStTest test { get; set; }

        [DisplayName]
        [Browsable(false)]
        public MPStOthers others { get; set; }

        [DisplayName]
        [Browsable(false)]
        public MPStStorage storage { get; set; }

        public override string ToString()
        {
            return "Setting";
        }

        #region Singleton

        /// <summary>
        /// Every group gets an object, so a new instance never has null groups; LogDirectory stays
        /// null.
        /// </summary>
        private MPSetting()
        {
            ConfigFile = "";
            test = new MPStTest();
            others = new MPStOthers();
            storage = new MPStStorage();

            MPUtil.PropertyNameFilled(this.GetType());
        }

        private static readonly object inst_lock = new object();
        static MPSetting g_instance = null;
        public static MPSetting Inst
        {
            get
            {
                // The check is repeated inside the lock so that two threads asking first cannot
                // both build an instance.
                if (g_instance == null)
                {
                    lock (inst_lock)
                    {
                        if (g_instance == null)
                        {
                            g_instance = new MPSetting();
                        }
                    }
                }
                return g_instance;
            }
        }

        #endregion Singleton

        #region Serialization

        /// <summary>
        /// Replaces the shared instance with the file contents. Any exception returns false and
        /// leaves the shared instance as it was.
        /// </summary>
        public bool SerializeLoad(string filename)
        {
            try
            {
                XmlSerializer ser = new XmlSerializer(typeof(MPSetting));
                // A missing file, bad XML or a wrong root element throws, and the method returns
                // false.
                using (FileStream fs = new FileStream(filename, FileMode.Open))
                {
                    // Only the reference is swapped, so objects taken from Inst before the call,
                    // and handlers hooked on them, stay with the old instance.
                    g_instance = (MPSetting)ser.Deserialize(fs);
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public void SerializeSave(string filename, MPSetting setting)
        {
            // Writes setting rather than this, creating or overwriting the file; errors are not
            // caught here.
            XmlSerializer ser = new XmlSerializer(typeof(MPSetting));
            using (TextWriter writer = new StreamWriter(filename))
            {
                ser.Serialize(writer, setting);
            }
        }
        #endregion Serialization

        #region AddPropertyChangedEvent

        /// <summary>
        /// Subscribes evt on obj and on each direct property that implements
        /// INotifyPropertyChanged.
        /// </summary>
        private void AddPropertyChangedEvent(object obj, PropertyChangedEventHandler evt)
        {
            // Only obj and its direct properties are hooked; deeper objects are not, and a null
            // property is skipped.
            if (obj is INotifyPropertyChanged)
            {
                (obj as INotifyPropertyChanged).PropertyChanged += evt;
            }
            foreach (PropertyInfo property in obj.GetType().GetProperties())
            {
                if (typeof(INotifyPropertyChanged).IsAssignableFrom(property.PropertyType))
                {
                    INotifyPropertyChanged temp = property.GetValue(obj) as INotifyPropertyChanged;
                    if (temp != null)
                    {
                        temp.PropertyChanged += evt;
                    }
                }
            }
        }

        /// <summary>
        /// Add SettingForm PropertyValueChanged Event
        /// </summary>
        public void SetttingPropertyChangeEvent(PropertyChangedEventHandler evt)
        {
            // Each call adds the handler again, so calling twice makes it run twice per change.
            AddPropertyChangedEvent(test, evt);
            AddPropertyChangedEvent(others, evt);
            AddPropertyChangedEvent(storage, evt);
        }

        #endregion AddPropertyChangedEvent

        #region Settings

        /// <summary>
        /// Read-only on the page, and empty for a new instance.
        /// </summary>
        [ReadOnly(true)]
        [DisplayName]
        [Browsable(false)]
        public string ConfigFile { get; set; }

        /// <summary>
        /// Edited with a folder picker; null until it is set or loaded.
        /// </summary>
        [Editor(typeof(System.Windows.Forms.Design.FolderNameEditor), typeof(System.Drawing.Design.UITypeEditor))]
        [DisplayName]
        [Browsable(true)]
        public string LogDirectory { get; set; }

        #endregion Settings
    }
}
