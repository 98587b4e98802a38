/*
 * Timeline of the account's tweets that others retweeted, fetched through Twitterizer's
 * RetweetsOfMe call with its own RetweetsOfMeOptions of 50 items rather than the shared timeline
 * options.
 */
using System;
using System.Collections.Generic;
using Twitterizer;

namespace Twixplorer {
    public class RetweetsOfMeTimeline : TwitterStatusTimeline {
        RetweetsOfMeOptions options;
        public RetweetsOfMeTimeline(Account account)
            : base(account) {
            // 既存のコードに合わせて50件
            this.options = new RetweetsOfMeOptions { Count = 50 };
            this.propertyScreenName = account.ScreenName;
        }

        public override String Title { get { return "Retweeted"; } protected set { } }
        public override String BrowseUri { get { return "http://twitter.com/retweeted_of_mine"; } protected set { } }

        protected override IEnumerable<TweetWrapper> GetNewestTweets() {
            return this.GetTwitterStatusTimeline<TwitterStatusCollection>(TwitterTimeline.RetweetsOfMe(account.OAuthTokens, this.options));
        }

        /// <summary>
        /// Stores the id on these options, because GetNewestTweets sends them instead of
        /// timelineOptions, so the next request asks only for newer statuses.
        /// </summary>
        protected override void SetSinceStatusId(Decimal id) {
            this.options.SinceStatusId = id;
        }
    }
}
