/*
 * Timeline of retweets made by the account, fetched 50 at a time through Twitterizer's
 * RetweetedByMe call and converted by the base class's GetTwitterStatusTimeline.
 */
using System;
using System.Collections.Generic;
using Twitterizer;

namespace Twixplorer {
    public class RetweetsTimeline : TwitterStatusTimeline {
        public RetweetsTimeline(Account account)
            : base(account) {
            // 50件取れる
            this.timelineOptions = Timeline.GetTimelineOptions<TimelineOptions>(50);
            this.propertyScreenName = account.ScreenName;
        }

        /// <summary>
        /// Fixed values; assignments through the empty setters are ignored.
        /// </summary>
        public override String Title { get { return "Retweets"; } protected set { } }
        public override String BrowseUri { get { return "http://twitter.com/retweets"; } protected set { } }

        protected override IEnumerable<TweetWrapper> GetNewestTweets() {
            // Retweets取得の経験上Skipの必要はないと思われる
            return this.GetTwitterStatusTimeline<TwitterStatusCollection>(TwitterTimeline.RetweetedByMe(account.OAuthTokens, this.timelineOptions));
        }
    }
}
