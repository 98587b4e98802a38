/*
 * Loads and saves the account list as XML. When the settings file does not exist, Load builds the
 * list from UserSettings' older store, and the next Save writes the XML file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Twixplorer
{
    /// <summary>
    /// アカウント設定（Setting/Accounts.xml）
    /// </summary>
    public class AccountsConfig : List<Account>
    {
        private static readonly String AccountsSettingPath = Program.GetAbsolutePath(@"Setting/Accounts.xml");

        public static AccountsConfig Load()
        {
            if (!File.Exists(AccountsSettingPath))
            {
                // 旧形式（Setting/Users.txt）から読み込む
                AccountsConfig config = new AccountsConfig();
                config.AddRange(new UserSettings().Accounts);
                return config;
            }

            using (FileStream fileStream = new FileStream(AccountsSettingPath, FileMode.Open, FileAccess.Read))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(AccountsConfig));
                // A file that is not valid XML for this type makes Deserialize throw
                // InvalidOperationException.
                return (AccountsConfig)serializer.Deserialize(fileStream);
            }
        }

        /// <summary>
        /// Creates the folder when it is missing. FileMode.Create replaces any earlier file, so the
        /// file holds exactly this list.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AccountsSettingPath));
            using (FileStream fileStream = new FileStream(AccountsSettingPath, FileMode.Create))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(AccountsConfig));
                serializer.Serialize(fileStream, this);
            }
        }
    }
}
