/*
 * Shows a user's profile as a two-column name/value list in a modeless window. ShowWithUserName
 * fetches the user on the calling thread and records the rate limit. It opens the form only when
 * the request succeeds; failures go to an error balloon.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Twitterizer;

namespace Twixplorer
{
    /// <summary>
    /// ユーザのプロパティ
    /// </summary>
    class PropertyForm : Form
    {
        /// <summary>
        /// Private, so forms are made only through ShowWithUserName.
        /// </summary>
        private PropertyForm(TwitterUser user)
        {
            ListView listView = new ListView() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable };
            listView.Columns.Add("項目", 100);
            listView.Columns.Add("値", 300);
            AddProperty(listView, "ユーザ名", user.ScreenName);
            AddProperty(listView, "名前", user.Name);
            AddProperty(listView, "ID", user.Id);
            AddProperty(listView, "場所", user.Location);
            AddProperty(listView, "自己紹介", user.Description);
            AddProperty(listView, "登録日時", user.CreatedDate);
            AddProperty(listView, "フォロワー", user.NumberOfFollowers);
            AddProperty(listView, "フォロー", user.NumberOfFriends);
            AddProperty(listView, "ツイート", user.NumberOfStatuses);
            // A user without a latest status shows an empty value, because Convert.ToString turns
            // null into an empty string.
            AddProperty(listView, "最新のツイート", user.Status == null ? null : user.Status.Text);

            Button closeButton = new Button() { Text = "閉じる", Dock = DockStyle.Bottom, DialogResult = DialogResult.Cancel };
            // The form is shown with Show, not ShowDialog, so the button's DialogResult alone
            // would not close it. Esc reaches the button through CancelButton.
            closeButton.Click += (sender, e) => this.Close();

            this.Text = user.ScreenName + " のプロパティ";
            this.ClientSize = new Size(420, 260);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MinimizeBox = false;
            this.Controls.Add(listView);
            this.Controls.Add(closeButton);
            this.CancelButton = closeButton;
        }

        private static void AddProperty(ListView listView, String name, Object value)
        {
            listView.Items.Add(new ListViewItem(new String[] { name, Program.ConvertToSingleLineControlText(Convert.ToString(value)).Replace("&&", "&") }));
        }

        public static void ShowWithUserName(Account account, String screenName)
        {
            TwitterResponse<TwitterUser> response = TwitterUser.Show(account.OAuthTokens, screenName);
            // Recorded before the result is checked, so failed requests update the limit too.
            account.UpdateRateLimiting(response.RateLimiting);
            if (response.Result != RequestResult.Success)
            {
                // The Account target puts the balloon on the tray icon.
                MessageBalloon.ShowErrorBalloon(account, String.Format("ユーザ情報が取得できませんでした：{0}", screenName), response.ErrorMessage);
                return;
            }

            new PropertyForm(response.ResponseObject).Show();
        }
    }
}
