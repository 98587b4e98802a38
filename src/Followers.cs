/*
 * Pages through a user's follower list, one request per enumeration, with each follower shown as a
 * tweet-like entry. The first call fetches without a cursor. Each later call continues from the
 * previous page's NextCursor.
 */
using System.Collections.Generic;
using System;
using Twitterizer;

namespace Twixplorer {
  public class Followers : OldTimeline {
    private FollowersOptions options;
    private TwitterUserCollection collection;

    public override bool AllowAutoRemove { get { return false; } }

    public Followers(Account account, string screenName)
      : base(account) {
      options = new FollowersOptions { ScreenName = screenName };
      propertyScreenName = screenName;
      Title = screenName + "'s Followers";
      BrowseUri = string.Format("http://twitter.com/{0}", screenName);
    }

    /// <summary>
    /// The method is an iterator, so the request runs, and the exception is thrown, only when
    /// enumeration starts.
    /// </summary>
    protected override IEnumerable<TweetWrapper> GetNewestTweets() {
      TwitterResponse<TwitterUserCollection> result;
      if (collection == null) {
        result = TwitterFriendship.Followers(account.OAuthTokens, options);
      }
      else {
        options.Cursor = collection.NextCursor;
        result = TwitterFriendship.Followers(account.OAuthTokens, options);
      }

      if (result.Result != RequestResult.Success) {
        throw new TwitterTimelineException(result.ErrorMessage);
      }

      foreach (TwitterUser follower in result.ResponseObject) {
        var status = follower.Status;
        if (status == null) {
          // A follower with no latest status becomes a placeholder with id 0. It is dated by the
          // account's creation date, or DateTime.MinValue when that is missing.
          yield return new PseudoTweet(0, "本文未取得", follower, "", follower.CreatedDate ?? DateTime.MinValue);
        }
        else if (account.Caches.ContainsKey(status.Id)) {
          // A status already cached for the account is reused instead of being wrapped again.
          yield return account.Caches[status.Id];
        }
        else {
          // The embedded status is given its author. A retweet without a user is dropped, so only
          // the outer status is wrapped.
          status.User = follower;
          if (status.RetweetedStatus != null && status.RetweetedStatus.User == null) {
            status.RetweetedStatus = null;
          }
          yield return new TwitterStatusWrapper(status, account);
        }
      }
      // The cursor state advances only after the whole page has been enumerated. Stopping early
      // refetches the same page next time.
      collection = result.ResponseObject;
    }
  }
}
