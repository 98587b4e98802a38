/*
 * Shows one user's timeline. It first loads recent statuses by screen name, then follows that
 * user's numeric id on a live stream. PreLoad must run before InitializeStream, because only
 * PreLoad sets id. New statuses from the stream are wrapped through the account and raised like
 * the preloaded ones.
 */
using System;
using System.Linq;
using System.Threading;
using Twitterizer;
using Twitterizer.Streaming;

namespace Twixplorer {
  public class UserTimeline : StreamingTimeline {
    public decimal id;

    public UserTimeline(Account account, string screenName)
      : base(account) {
      propertyScreenName = screenName;
      Title = screenName + "'s Timeline";
      BrowseUri = string.Format("http://twitter.com/{0}", screenName);
    }

		protected override void PreLoad() {
			// The request is for this screen name's timeline, with 200 passed for the options.
			var options = GetTimelineOptions<UserTimelineOptions>(200);
			options.ScreenName = propertyScreenName;
      TwitterResponse<TwitterStatusCollection> response;
      // A result of Unknown is retried every three seconds with no limit, updating the account's
      // rate-limit data on each try. Any other result ends the loop.
      while (true) {
        response = TwitterTimeline.UserTimeline(account.OAuthTokens, options);
        account.UpdateRateLimiting(response.RateLimiting);
        if (response.Result != RequestResult.Unknown)
          break;
        Thread.Sleep(TimeSpan.FromSeconds(3));
      }
      if (response.Result != RequestResult.Success) {
        MessageBalloon.ShowErrorBalloon(account, string.Format("ユーザが見つかりませんでした：{0}", propertyScreenName), response.ErrorMessage);
        // On failure nothing is shown in the timeline, and id stays at its previous value, 0 at
        // first.
        return;
      }
			OnStatusReceivedCollection(response.ResponseObject);
      // The numeric id is taken from the author of the first returned status, or looked up by
      // name for a user who has posted nothing.
      id = response.ResponseObject.Any() ? response.ResponseObject.First().User.Id : TwitterUser.Show(account.OAuthTokens, propertyScreenName).ResponseObject.Id;
    }

    protected override TwitterStream InitializeStream() {
      var options = new UserStreamOptions();
      // The stream follows the single user id, and AllReplies is set to true.
      options.Follow.Add(id.ToString());
      options.AllReplies = true;
      return new TwitterStream(account.OAuthTokens, "Twixplorer", options);
    }

    protected override void StartStream(TwitterStream stream) {
      // The stream is started as a public stream, and the error, create, delete and event
      // callbacks are wired to this timeline's overrides.
      stream.StartPublicStream(StreamErrorCallback, StatusCreateCallback, StatusDeletedCallback, EventCallback, null);
    }

    protected override void StatusCreateCallback(TwitterStatus status) {
      OnStatusReceived(account.GetTwitterStatusWrapper(status, true));
    }
  }
}
