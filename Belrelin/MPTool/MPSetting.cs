/*
 * Root of all settings for the process: it holds the global, NVDS and tester sections, is reached
 * through the lazily built Inst, and is saved as XML. SerializeLoad replaces the shared instance
 * with one read from a file, so references to Inst or its sections taken earlier point at the old
 * object afterwards. SerializeSave writes whichever instance it is given.
 * SetttingPropertyChangeEvent attaches one handler to the three sections and to their
 * change-notifying properties.
 */
using Belrelin.Common;
using Belrelin.DI;
using NLog;
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms.DataVisualization.Charting;
using System.Xml.Serialization;

namespace Belrelin.MPTool
{
    // https://stackoverflow.com/a/83653
    // http://www.codeproject.com/Articles/1014073/Singleton-Pattern-a-New-Perspective
    // https://docs.microsoft.com/en-us/dotnet/api/system.lazy?view=netframework-4.5.2
    [Serializable]
    public sealed class MPSetting
    {
        public MPSettingGlobal GlobalSetting;
        public MPSettingCustomize NvdsSetting;
        public MPSettingTester TestingSetting;

        public override string ToString()
        {
            return "Setting";
        }

        #region Singleton

        private MPSetting()
        {
            ConfigFile = "";
            NvdsSetting = new MPSettingCustomize();
            GlobalSetting = new MPSettingGlobal()
            {
                RFRamBin = "C:\\BelrelinMP\\fw\\DTM.bin",
            };
            TestingSetting = new MPSettingTester();

            // This fills the grid display names from resources every time an instance is built,
            // and that includes the instance the XML deserializer creates.
            MPUtil.PropertyNameFilled(this.GetType());
        }

        private static readonly object inst_lock = new object();
        static MPSetting g_instance = null;
        public static MPSetting Inst
        {
            get
            {
                // Double-checked locking: the second null check inside the lock stops two threads
                // that both saw null from each building an instance.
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

        [DisplayName]
        [System.ComponentModel.DataAnnotations.Display(Order = 0)]
        [Browsable(false)]
        public bool isOnLoad { get; set; }
        public bool SerializeLoad(string filename)
        {
            XmlSerializer ser = new XmlSerializer(typeof(MPSetting));
            try
            {
                // The flag belongs to the instance this method is called on, not the one being
                // loaded, and it is cleared on both the success and the failure path.
                isOnLoad = true;
                FileStream fs = new FileStream(filename, FileMode.Open);
                // After this assignment, Inst returns the loaded object.
                g_instance = (MPSetting)ser.Deserialize(fs);
                fs.Close();
                isOnLoad = false;
            }
            catch (Exception)
            {
                isOnLoad = false;
                // On any exception, such as a missing file or bad XML, the method returns false.
                // If deserializing fails, g_instance is left unchanged.
                return false;
            }
            return true;
        }

        /// <summary>
        /// The setting argument is written, not necessarily this object, and an existing file is
        /// overwritten.
        /// </summary>
        public void SerializeSave(string filename, MPSetting setting)
        {
            XmlSerializer ser = new XmlSerializer(typeof(MPSetting));
            TextWriter writer = new StreamWriter(filename);
            ser.Serialize(writer, setting);
            writer.Close();
        }
        #endregion Serialization

        #region AddPropertyChangedEvent

        private void AddPropertyChangedEvent(object obj, System.ComponentModel.PropertyChangedEventHandler evt)
        {
            if (obj is INotifyPropertyChanged)
            {
                (obj as INotifyPropertyChanged).PropertyChanged += evt;
            }
            // This goes only one level deep: properties whose declared type implements
            // INotifyPropertyChanged get the handler, but their own properties are not searched.
            PropertyInfo[] pi1 = obj.GetType().GetProperties();
            foreach (var property in pi1)
            {
                if (typeof(INotifyPropertyChanged).IsAssignableFrom(property.PropertyType))
                {
                    INotifyPropertyChanged temp = property.GetValue(obj) as INotifyPropertyChanged;
                    temp.PropertyChanged += evt;
                }
            }
        }

        /// <summary>
        /// Add SettingForm PropertyValueChanged Event
        /// </summary>
        /// <param name="evt"></param>
        public void SetttingPropertyChangeEvent(PropertyChangedEventHandler evt)
        {
            // Only TestingSetting is created when missing; the other two sections are used as they
            // are.
            if (TestingSetting == null)
                TestingSetting = new MPSettingTester();

            // Calling this again adds the handler again, so it would run once per subscription on
            // each change.
            AddPropertyChangedEvent(TestingSetting, evt);
            AddPropertyChangedEvent(NvdsSetting, evt);
            AddPropertyChangedEvent(GlobalSetting, evt);
        }

        #endregion AddPropertyChangedEvent

        #region Settings

        [ReadOnly(true)]
        [DisplayName]
        [System.ComponentModel.DataAnnotations.Display(Order = 0)]
        [Browsable(false)]
        public string ConfigFile { get; set; }

        /// <summary>
        /// Shows a folder picker in the property grid.
        /// </summary>
        [EditorAttribute(typeof(System.Windows.Forms.Design.FolderNameEditor), typeof(System.Drawing.Design.UITypeEditor))]
        [DisplayName]
        [System.ComponentModel.DataAnnotations.Display(Order = 5)]
        public string LogDirectory { get; set; }

        #endregion Settings
    }
}
