/*
 * Entry point and shared helpers: Main loads settings and filters, sets up the tray icon and runs
 * the message loop, then saves settings once the loop ends. The static filter list must be filled
 * by ReadFilter before IsFiltering is called, and UserSettings is read by other classes after Main
 * sets it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using System.Diagnostics;

namespace Twixplorer
{
    using System.Xml.Serialization;
    using Twitterizer;
    using System.Text.RegularExpressions;

    static class Program
    {
        public static ApplicationConfig UserSettings { get; private set; }
        private static readonly String AssemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        private static IList<Filter> filters;
        private static Boolean versionChecked = false;

        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Visual styles and compatible text rendering must be set before any window is
            // created.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            ToolStripManager.RenderMode = ToolStripManagerRenderMode.System;
            ToolStripManager.Renderer = new MyToolStripRenderer();

            // Any failure while loading settings or filters or building the tray icon shows the
            // message and returns without running the loop or saving settings.
            try
            {
                UserSettings = ApplicationConfig.Load();
                ReadFilter();

                MainTaskTrayIcon mainTaskTrayIcon = new MainTaskTrayIcon();
                MessageBalloon.TaskTray = mainTaskTrayIcon;
                mainTaskTrayIcon.Initialize();
            }
            catch (Exception ex)
            {
                MessageBox.Show("アプリケーションの起動に失敗しました。終了します。\r\n\r\n" + ex.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                return;
            }

            // Runs without a main form, so it returns only when Application.Exit is called;
            // settings are saved afterwards.
            Application.Run();

            UserSettings.Save();
        }

        /// <summary>
        /// Replaces the filter list with one Filter per non-empty line; a missing file makes
        /// ReadAllLines throw, which at startup ends the program through Main's catch.
        /// </summary>
        public static void ReadFilter()
        {
            filters = new List<Filter>();

            String[] filtersStringArray = File.ReadAllLines(GetAbsolutePath("Setting/Filter.txt"));
            foreach (String item in filtersStringArray)
            {
                if (!String.IsNullOrEmpty(item))
                    filters.Add(new Filter(item));
            }
        }

        /// <summary>
        /// Opens the filter file with the shell's default program; filters are not reread here.
        /// </summary>
        public static void OpenFilter()
        {
            String filterPath = GetAbsolutePath("Setting/Filter.txt");
            System.Diagnostics.Process.Start(filterPath);
        }

        public static Boolean IsFiltering(TweetWrapper tweet)
        {
            return filters.Any(filter => filter.IsMatch(tweet));
        }

        public static String GetAbsolutePath(String path)
        {
            return Path.Combine(AssemblyDirectory, path);
        }

        /// <summary>
        /// Collapses each run of line breaks, together with one space before it, into a single
        /// space, and doubles '&amp;' so WinForms shows it literally instead of as a mnemonic, e.g.
        /// "a " plus two line breaks plus "b &amp; c" becomes "a b &amp;&amp; c".
        /// </summary>
        public static String ConvertToSingleLineControlText(String source)
        {
            return Regex.Replace(source, @"( )?(\r\n|\r|\n)+", " ").Replace("&", "&&");
        }

        /// <summary>
        /// Takes the version from the fragment after '#' in the Twixplorer link of the tweet's
        /// source HTML; a fragment of 3 with product version 3.1 returns quietly, but with 31.0 the
        /// prefix "3." fails and the notice shows, after which versionChecked makes later calls
        /// return at once.
        /// </summary>
        public static void CheckVersion(TwitterResponse<TwitterStatus> status)
        {
            if (versionChecked)
                return;

            if (status.Result != RequestResult.Success)
                return;

            Match match = Regex.Match(status.ResponseObject.Source, "href=\"(?:[^\"]*#)(?<version>[^\"]*)\" rel=\"nofollow\">Twixplorer");
            if (!match.Success)
                return;

            String latestVersion = match.Groups["version"].Value;
            if (Application.ProductVersion.StartsWith(latestVersion + "."))
                return;

            MessageBalloon.ShowInfoBalloon("Twixplorer", String.Format("新しいバージョン({0})が公開されています", latestVersion));
            Program.versionChecked = true;
        }

        private class MyToolStripRenderer : ToolStripSystemRenderer
        {
            public MyToolStripRenderer()
            {
            }
        }
    }

    public static class ComponentsExtention
    {
        /// <summary>
        /// Hides the drop-down's image and check margins and copies the owning strip's render mode;
        /// DropDown must be a ToolStripDropDownMenu and the item must already have an Owner.
        /// </summary>
        public static void SetDefaultDropDownStyle(this ToolStripMenuItem toolStrip)
        {
            ((ToolStripDropDownMenu)toolStrip.DropDown).ShowImageMargin = false;
            ((ToolStripDropDownMenu)toolStrip.DropDown).ShowCheckMargin = false;
            ((ToolStripDropDownMenu)toolStrip.DropDown).RenderMode = toolStrip.Owner.RenderMode;
        }
    }
}
