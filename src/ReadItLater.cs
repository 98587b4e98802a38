/*
 * Saves a link for later reading with the read-it-later service of the account (Instapaper's
 * simple API over https); the outcome is shown in a balloon by SendRequest.
 */
using System;
using System.Windows.Forms;
using Twixplorer.Utils;

namespace Twixplorer.Modules
{
    public static class ReadItLater
    {
        public static void AddReadItLater(this Control control, Account account, string uri, string text)
        {
            var service = account.ReadItLater;
            if (service == null)
            {
                MessageBalloon.ShowErrorBalloon(control, "Read It Later", "Read It Laterのアカウントが設定されていません");
                return;
            }
            string request = string.Format("https://www.instapaper.com/api/add?username={0}&password={1}&url={2}&title={3}",
                Uri.EscapeDataString(service.UserId ?? ""), Uri.EscapeDataString(service.Password ?? ""),
                Uri.EscapeDataString(uri), Uri.EscapeDataString(text ?? ""));
            control.SendRequest("Read It Later", request, "あとで読むに追加しました", "あとで読むへの追加に失敗しました", "あとで読むへの追加に失敗しました");
        }
    }
}
