/*
 * Holds the user's application settings, with defaults set in the constructor, and reads and
 * writes them as XML under the Setting folder next to the executable. Load deserializes
 * Application.config when it exists and otherwise falls back to LoadOld, which starts from
 * defaults and applies key=value lines from the older Application.txt if that file exists. Column
 * layouts are kept as WindowColumn entries, and Load keeps default columns that the saved file
 * does not name. Save writes the accounts first and then overwrites Application.config.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Drawing;

namespace Twixplorer
{
    [XmlRoot("ApplicationConfig")]
    public class ApplicationConfig
    {
        /// <summary>
        /// One list-view column's saved layout, written as XML attributes; the older text form
        /// carries width, display index and visibility, but not the name.
        /// </summary>
        public class WindowColumn
        {
            [XmlAttribute]
            public String Name { get; set; }

            [XmlAttribute]
            public Int32 Width { get; set; }

            [XmlAttribute]
            public Int32 DisplayIndex { get; set; }

            [XmlAttribute]
            public Boolean Visible { get; set; }

            public WindowColumn()
            {
            }

            public WindowColumn(String name, Int32 width, Int32 displayIndex, Boolean visible)
            {
                this.Name = name;
                this.Width = width;
                this.DisplayIndex = displayIndex;
                this.Visible = visible;
            }

            /// <summary>
            /// Parses the form ToString produces, e.g. "96,5,True" gives Width 96, DisplayIndex 5,
            /// Visible true; numbers go through Convert.ToInt16, so values outside the Int16 range
            /// throw OverflowException, and fewer than three parts throw IndexOutOfRangeException.
            /// </summary>
            public void Update(String settingString)
            {
                String[] values = settingString.Split(',');
                this.Width = Convert.ToInt16(values[0]);
                this.DisplayIndex = Convert.ToInt16(values[1]);
                this.Visible = Convert.ToBoolean(values[2]);
            }

            /// <summary>
            /// Width 192, DisplayIndex 0 and Visible true give "192,0,True", which Update reads
            /// back.
            /// </summary>
            public override String ToString()
            {
                return Convert.ToString(this.Width) + "," + Convert.ToString(this.DisplayIndex) + "," + Convert.ToString(this.Visible);
            }
        }

        private static readonly String ApplicationSettingPath = Program.GetAbsolutePath(@"Setting/Application.config");
        private static readonly String OldApplicationSettingPath = Program.GetAbsolutePath(@"Setting/Application.txt");

        /// <summary>
        /// Default layout in list order; DisplayIndex sets the on-screen order, so Size shows
        /// second after Name. Load compares against these exact instances by reference.
        /// </summary>
        private static readonly WindowColumn[] DefaultColumnSetting =
            new WindowColumn[]
            {
                new WindowColumn("Name", 192, 0, true),
                new WindowColumn("Creator", 96, 5, true),
                new WindowColumn("Owner", 96, 6, true),
                new WindowColumn("Type", 96, 2, true),
                new WindowColumn("CreatedDate", 102, 3, true),
                new WindowColumn("UpdatedDate", 102, 4, true),
                new WindowColumn("Size", 49, 1, true),
                new WindowColumn("Page", 60, 7, true)
            };

        /// <summary>
        /// Not written to Application.config; the constructor loads accounts and Save writes them
        /// separately.
        /// </summary>
        [XmlIgnore]
        public AccountsConfig Accounts { get; set; }
        public Boolean ShowUserIcon { get; set; }
        public Boolean ShowFullText { get; set; }
        public List<WindowColumn> WindowColumns { get; set; }
        public Int32 SortColumn { get; set; }
        public SortOrder SortOrder { get; set; }
        public Size WindowSize { get; set; }
        public Boolean WindowFullScreen { get; set; }
        public String FileSaveDirectory { get; set; }
        public Int32 BalloonAutoCloseDelay { get; set; }

        /// <summary>
        /// Sets every default first, so any property a saved file leaves out keeps its value here.
        /// </summary>
        private ApplicationConfig()
        {
            this.Accounts = AccountsConfig.Load();
            this.ShowUserIcon = true;
            this.ShowFullText = false;
            this.WindowColumns = new List<WindowColumn>(DefaultColumnSetting);
            this.SortColumn = 5;
            this.SortOrder = SortOrder.Ascending;
            this.WindowSize = new Size(824, 442);
            this.WindowFullScreen = false;
            this.FileSaveDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            this.BalloonAutoCloseDelay = 3000;
        }

        /// <summary>
        /// A malformed XML file makes Deserialize throw out to the caller; without the file,
        /// defaults or the older file are used instead.
        /// </summary>
        public static ApplicationConfig Load()
        {
            if (!File.Exists(ApplicationSettingPath))
                return LoadOld();

            using (FileStream fileStream = new FileStream(ApplicationSettingPath, FileMode.Open))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(ApplicationConfig));
                ApplicationConfig config = (ApplicationConfig)serializer.Deserialize(fileStream);

                // 新しいデフォルトの列を追加する
                foreach (WindowColumn defaultColumn in DefaultColumnSetting)
                {
                    // A default is dropped when another entry has the same name, so only defaults
                    // the file does not name remain; a file naming seven columns leaves just the
                    // eighth default beside them.
                    if (config.WindowColumns.Any(column => (!Object.ReferenceEquals(column, defaultColumn)) && (column.Name == defaultColumn.Name)))
                        config.WindowColumns.Remove(defaultColumn);
                }

                return config;
            }
        }

        /// <summary>
        /// Lines with unknown keys are ignored, and a known key whose value Convert or Enum.Parse
        /// cannot read throws out of the method.
        /// </summary>
        private static ApplicationConfig LoadOld()
        {
            ApplicationConfig setting = new ApplicationConfig();

            if (!File.Exists(OldApplicationSettingPath))
                return setting;

            String[] fileLines = File.ReadAllLines(OldApplicationSettingPath);
            foreach (String line in fileLines)
            {
                String[] lineArray = line.Split('=');
                switch (lineArray[0])
                {
                    case "ShowUserIcon":
                        setting.ShowUserIcon = Convert.ToBoolean(lineArray[1]);
                        break;

                    case "ShowFullText":
                        setting.ShowFullText = Convert.ToBoolean(lineArray[1]);
                        break;

                    // The value is '/'-separated entries applied in order to WindowColumns, e.g.
                    // "192,0,True/96,5,True/" updates the first two columns and skips the trailing
                    // empty item.
                    case "ColumnSettings":
                        WindowColumn column;
                        Int32 i = 0;
                        foreach (String item in lineArray[1].Split('/'))
                        {
                            if (item != String.Empty)
                            {
                                column = setting.WindowColumns[i];
                                column.Update(item);
                                i++;
                            }
                        }
                        break;

                    case "SortColumn":
                        setting.SortColumn = Convert.ToInt32(lineArray[1]);
                        break;

                    case "SortOrder":
                        setting.SortOrder = (SortOrder)Enum.Parse(typeof(SortOrder), lineArray[1]);
                        break;

                    case "WindowSize":
                        String[] sizeArray = lineArray[1].Split(',');
                        setting.WindowSize = new Size(Convert.ToInt32(sizeArray[0]), Convert.ToInt32(sizeArray[1]));
                        break;

                    case "WindowFullScreen":
                        setting.WindowFullScreen = Convert.ToBoolean(lineArray[1]);
                        break;
                }
            }

            return setting;
        }

        /// <summary>
        /// FileMode.Create replaces any existing Application.config; a missing Setting directory
        /// makes the FileStream throw.
        /// </summary>
        public void Save()
        {
            this.Accounts.Save();

            using (FileStream fileStream = new FileStream(ApplicationSettingPath, FileMode.Create))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(ApplicationConfig));
                serializer.Serialize(fileStream, this);
            }
        }
    }
}
