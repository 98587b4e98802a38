/*
 * Shows the statuses of a user's list under the title @owner/list. Each reload fetches the newest
 * 50 statuses of that list.
 */
using System;
using System.Collections.Generic;
using Twitterizer;

namespace Twixplorer {
    public class ListTimeline : TwitterStatusTimeline {
        private String screenName;
        private String listName;

        public ListTimeline(Account account, String screenName, String listName)
            : base(account) {
            this.screenName = screenName;
            this.listName = listName;
            this.propertyScreenName = screenName;
            this.Title = String.Format("@{0}/{1}", screenName, listName);
            this.BrowseUri = String.Format("http://twitter.com/{0}/{1}", screenName, listName);
        }

        protected override IEnumerable<TweetWrapper> GetNewestTweets() {
            return this.GetTwitterStatusTimeline<TwitterStatusCollection>(TwitterList.GetStatuses(account.OAuthTokens, screenName, listName, new ListStatusesOptions { Count = 50 }));
        }

        /// <summary>
        /// Left empty, so no since id is kept and every reload requests the newest 50 again instead
        /// of only newer statuses.
        /// </summary>
        protected override void SetSinceStatusId(Decimal id) {
        }
    }
}
