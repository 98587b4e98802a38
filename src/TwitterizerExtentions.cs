/*
 * Adds block and spam-report actions to a user object, sharing one confirm-then-send path. The
 * request is sent only after the user confirms. Its asynchronous result is reported as a balloon
 * for the given account.
 */
using System;
using System.Windows.Forms;
using Twitterizer;

namespace Twixplorer {
  public static class TwitterizerExtentions {
    public static void ReportSpam(this TwitterUser user, Account account) {
      BlockOrSpam(user, account, "スパム報告", TwitterSpamAsync.ReportUser);
    }

    public static void SendBlock(this TwitterUser user, Account account) {
      BlockOrSpam(user, account, "ブロック", TwitterBlockAsync.Create);
    }

    /// <summary>
    /// `command` is either of the two asynchronous Twitterizer calls named by the public methods.
    /// `mode` is the action word used in every message.
    /// </summary>
    private static void BlockOrSpam(TwitterUser user, Account account, string mode, Func<OAuthTokens, string, OptionalProperties, TimeSpan, Action<TwitterResponse<TwitterUser>>, IAsyncResult> command) {
      var result = MessageBox.Show(null, string.Format("{0}を本当に{1}してもよろしいですか？", user.ScreenName, mode), mode, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
      // Cancel sends nothing. OK is not the default button, so pressing Enter does not confirm.
      if (result == DialogResult.Cancel) return;

      // No extra options are passed, and the timeout is 60 seconds. The callback reads the
      // response's screen name for the success message.
      command(account.OAuthTokens, user.ScreenName, null, TimeSpan.FromSeconds(60),
        response => {
          if (response.Result != RequestResult.Success) {
            MessageBalloon.ShowErrorBalloon(account, mode, "エラーが発生しました。", response.ErrorMessage);
          }
          else {
            MessageBalloon.ShowInfoBalloon(account, mode, string.Format("{0}を{1}しました。", response.ResponseObject.ScreenName, mode));
          }
        });
    }
  }
}
