/*
 * Turns a status-collection response into wrapped tweets for a timeline. It records the newest
 * status id as the since id, so that id can serve as the lower bound of the next request.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using Twitterizer;
using Twitterizer.Core;

namespace Twixplorer {
  public abstract class TwitterStatusTimeline : OldTimeline {
    protected TimelineOptions timelineOptions;

		public TwitterStatusTimeline(Account account)
			: base(account) { }

    public IEnumerable<TweetWrapper> GetTwitterStatusTimeline<T>(TwitterResponse<T> timeline) 
      where T : TwitterCollection<TwitterStatus>, ITwitterObject {
      // If preparation fails, an error balloon is shown and the sequence is empty.
      if (!PrepareTimeline<T, TwitterStatus>(timeline)) {
        MessageBalloon.ShowErrorBalloon(account, "タイムラインの取得中に原因不明のエラーが発生しました");
        yield break;
      }

			// The reversal yields statuses oldest first. After enumeration the since id holds the
			// last status handled.
			foreach (var status in ((IEnumerable<TwitterStatus>)timeline.ResponseObject).Reverse()) {
        yield return account.GetTwitterStatusWrapper(status, true);
        // The id is set after each yield, so stopping early leaves the since id at the last status
        // yielded.
        SetSinceStatusId(status.Id);
      }
    }

    protected virtual void SetSinceStatusId(decimal id) { timelineOptions.SinceStatusId = id; }
  }
}
