/*
 * Loads and saves the user's accounts and display preferences as two plain-text files. The
 * constructor reads the accounts first, one comma-separated line each. It then resets every
 * display preference to a built-in default before overwriting whichever keys appear in the
 * key=value settings file, so a missing or partial file still leaves a complete set. Save writes
 * both files back in the same formats. Each ColumnSetting turns itself into and back from a
 * width,order,visible triple, and the triples are joined with slashes on one line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Twixplorer
{
    /// <summary>
    /// ユーザー設定の管理クラス
    /// </summary>
    public class UserSettings
    {
        #region [ColumnSettingクラス] ユーザ情報一覧の列設定
        
        /// <summary>
        /// Holds one list column's width, position and visibility, and converts them to and from
        /// the width,displayIndex,visible text that the settings file stores for each column.
        /// </summary>
        public class ColumnSetting
        {
            /// <summary>
            /// 表示/非表示
            /// </summary>
            public bool Visible { get; set; }

            /// <summary>
            /// 表示順序
            /// </summary>
            public int DisplayIndex { get; set; }

            /// <summary>
            /// 幅
            /// </summary>
            public int Width { get; set; }

            /// <summary>
            /// コンストラクタ
            /// </summary>
            public ColumnSetting() { }

            /// <summary>
            /// コンストラクタ
            /// </summary>
            /// <param name="width"></param>
            /// <param name="displayIndex"></param>
            /// <param name="visible"></param>
            public ColumnSetting(int width, int displayIndex, bool visible)
            {
                this.Width = width;
                this.DisplayIndex = displayIndex;
                this.Visible = visible;
            }

            /// <summary>
            /// 列設定情報の更新、「,」区切りのテキストから
            /// </summary>
            /// <param name="settingString"></param>
            public void Update(string settingString)
            {
                // Expects the layout written by ToString: for example "96,5,True" gives Width 96,
                // DisplayIndex 5 and Visible true. Fewer than three fields throws, and numbers
                // outside the Int16 range throw from Convert.ToInt16.
                string[] setting = settingString.Split(',');

                this.Width = Convert.ToInt16(setting[0]);
                this.DisplayIndex = Convert.ToInt16(setting[1]);
                this.Visible = Convert.ToBoolean(setting[2]);
            }

            /// <summary>
            /// 記録用文字列を取得
            /// </summary>
            /// <returns></returns>
            public override string ToString()
            {
                // Produces the triple that Update reads back; Convert.ToString on a bool writes
                // "True" or "False", which Convert.ToBoolean accepts.
                return Convert.ToString(this.Width) + "," + Convert.ToString(this.DisplayIndex) + "," + Convert.ToString(this.Visible);
            }
        }

        #endregion

        #region [プロパティ]
        /// <summary>
        /// 保持しているアカウント情報
        /// </summary>
        public List<Account> Accounts { get; set; }

        /// <summary>
        /// ユーザアイコン表示／非表示
        /// </summary>
        public bool ShowUserIcon { get; set; }

        /// <summary>
        /// 全文表示／ユーザ情報部にReply付きで表示
        /// </summary>
        public bool ShowFullText { get; set; }

        /// <summary>
        /// メッセージ一覧の列設定
        /// </summary>
        public List<ColumnSetting> ColumnSettings { get; set; }

        /// <summary>
        /// ソート列
        /// </summary>
        public int SortColumn { get; set; }

        /// <summary>
        /// ソートオーダー
        /// </summary>
        public SortOrder SortOrder { get; set; }

        /// <summary>
        /// ウィンドウサイズ
        /// </summary>
        public Size WindowSize { get; set; }

        /// <summary>
        /// 全画面表示状態
        /// </summary>
        public bool WindowFullScreen { get; set; }
        #endregion

        #region [メンバ変数]
        /// <summary>
        /// ユーザ情報パス
        /// </summary>
        private readonly string UsersSettingPath = Program.GetAbsolutePath("Setting/Users.txt");

        /// <summary>
        /// アプリケーション情報パス
        /// </summary>
        private readonly string ApplicationSettingPath = Program.GetAbsolutePath("Setting/Application.txt");

        /// <summary>
        /// 列設定初期値
        /// </summary>
        readonly ColumnSetting[] DefaultColumnSetting =
            {
                new ColumnSetting(192, 0, true),
                new ColumnSetting(96, 5, true),
                new ColumnSetting(96, 6, true),
                new ColumnSetting(96, 2, true),
                new ColumnSetting(102, 3, true),
                new ColumnSetting(102, 4, true),
                new ColumnSetting(49, 1, true),
                new ColumnSetting(60, 7, true),
            };
        #endregion

        #region [メソッド]
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public UserSettings()
        {
            // アカウント情報の初期化
            LoadAccounts();

            // アプリケーション情報の初期化
            LoadApplicationSetting();
        }

        /// <summary>
        /// 保存
        /// </summary>
        public void Save()
        {
            // Both files are rewritten on each call, accounts first.
            SaveAccounts();
            SaveApplicationSetting();
        }

        /// <summary>
        /// アカウント情報の読込
        /// </summary>
        private void LoadAccounts()
        {
            // The list is created before the existence check, so Accounts is an empty list rather
            // than null when no user file exists.
            this.Accounts = new List<Account>();

            if (!File.Exists(this.UsersSettingPath))
            {
                return;
            }

            foreach(String line in File.ReadAllLines(this.UsersSettingPath))
            {
                // Each line needs at least four comma-separated fields in the order SaveAccounts
                // writes them, and the third is parsed as a decimal user ID. A short or malformed
                // line throws, and the exception leaves the constructor.
                string[] values = line.Split(',');

                Accounts.Add(new Account(
                    values[0],      // accessToken
                    values[1],      // accessTokenSecret
                    Convert.ToDecimal(values[2]), // userId
                    values[3]       // screenName
                ));
            }
        }

        /// <summary>
        /// アカウント情報の書込
        /// </summary>
        private void SaveAccounts()
        {
            // File.CreateText truncates any existing file, so accounts removed from the list are
            // gone from disk after the next save.
            using (var file = File.CreateText(UsersSettingPath))
            {
                foreach (var account in Accounts)
                {
                    file.WriteLine("{0},{1},{2},{3}", account.OAuthTokens.AccessToken,
                                                      account.OAuthTokens.AccessTokenSecret,
                                                      account.UserId,
                                                      account.ScreenName
                    );
                }
            }
        }

        /// <summary>
        /// アプリケーション情報の読込
        /// </summary>
        private void LoadApplicationSetting()
        {
            // 列設定を初期化
            this.ShowUserIcon = true;
            this.ShowFullText = false;
            // The defaults are set first so that any key absent from the file keeps them. The list
            // starts with the eight default columns, and the ColumnSettings entry then updates
            // these entries in place rather than replacing them.
            this.ColumnSettings = new List<ColumnSetting>(this.DefaultColumnSetting);
            this.SortColumn = 5;
            this.SortOrder = SortOrder.Ascending;
            this.WindowSize = new Size(824, 442);
            this.WindowFullScreen = false;

            if (!File.Exists(Program.GetAbsolutePath(ApplicationSettingPath)))
            {
                return;
            }

            // 読み込み
            foreach(String line in File.ReadAllLines(this.ApplicationSettingPath))
            {
                // Each line is split at '='. Keys not matched below are ignored, while a matched
                // key needs a value after the '='.
                string[] values = line.Split('=');
                switch (values[0])
                {
                    case "ShowUserIcon":
                        this.ShowUserIcon = Convert.ToBoolean(values[1]);
                        break;

                    case "ShowFullText":
                        this.ShowFullText = Convert.ToBoolean(values[1]);
                        break;

                    case "ColumnSettings":
                        int idx = 0;
                        // The saved text ends with a slash. For example, "192,0,True/96,5,True/"
                        // splits into two triples and a trailing empty string, which the check
                        // below skips. The non-empty triples update the list's entries in order,
                        // starting at index 0.
                        string[] columnValues = values[1].Split('/');
                        for (int i = 0; i < columnValues.Length; i++ )
                        {
                            if (columnValues[i] != String.Empty)
                            {   // 空文字なら無視
                                ColumnSettings[idx++].Update(columnValues[i]);
                            }
                        }
                        break;

                    case "SortColumn":
                        this.SortColumn = Convert.ToInt32(values[1]);
                        break;

                    case "SortOrder":
                        // Enum.Parse reads back the member name that Convert.ToString wrote, such
                        // as Ascending.
                        this.SortOrder = (SortOrder)Enum.Parse(typeof(SortOrder), values[1]);
                        break;

                    case "WindowSize":
                        // The size is stored as width,height, for example "824,442", the same as
                        // the default set above.
                        var s = values[1].Split(',');
                        this.WindowSize = new Size(Convert.ToInt32(s[0]), Convert.ToInt32(s[1]));
                        break;

                    case "WindowFullScreen":
                        this.WindowFullScreen = Convert.ToBoolean(values[1]);
                        break;
                }
            }
        }

        /// <summary>
        /// アプリケーション情報の書込
        /// </summary>
        private void SaveApplicationSetting()
        {
            // Writes one key=value line per property, using the keys that LoadApplicationSetting
            // matches.
            using (var file = File.CreateText(this.ApplicationSettingPath))
            {
                file.WriteLine("{0}={1}", "ShowUserIcon", Convert.ToString(this.ShowUserIcon));
                file.WriteLine("{0}={1}", "ShowFullText", Convert.ToString(this.ShowFullText));
                file.Write("ColumnSettings=");
                foreach (var columnSetting in this.ColumnSettings)
                {
                    // Every column triple is followed by a slash, including the last one, which is
                    // why loading skips empty pieces.
                    file.Write("{0}/", columnSetting);
                }
                file.WriteLine();
                file.WriteLine("{0}={1}", "SortColumn", Convert.ToString(this.SortColumn));
                file.WriteLine("{0}={1}", "SortOrder", Convert.ToString(this.SortOrder));
                // Width and height are joined with a comma so the WindowSize case can split them
                // apart again.
                file.WriteLine("{0}={1},{2}", "WindowSize", this.WindowSize.Width, this.WindowSize.Height);
                file.WriteLine("{0}={1}", "WindowFullScreen", Convert.ToString(this.WindowFullScreen));
            }
        }
        #endregion
    }
}
