/*
 * Lists the favorites of one user for the account. Each reload asks again for up to 50 favorites
 * rather than only newer ones.
 */
using System;
using System.Collections.Generic;
using Twitterizer;

namespace Twixplorer {
    public class FavoritesTimeline : TwitterStatusTimeline {
        private String screenName;

        public FavoritesTimeline(Account account, String screenName)
            : base(account) {
            this.screenName = screenName;
            this.propertyScreenName = screenName;
            this.Title = screenName + "'s Favorites";
            this.BrowseUri = String.Format("http://twitter.com/{0}/favorites", screenName);
        }

        /// <summary>
        /// Passes the API response to the base class's GetTwitterStatusTimeline, which turns it
        /// into tweets.
        /// </summary>
        protected override IEnumerable<TweetWrapper> GetNewestTweets() {
            return this.GetTwitterStatusTimeline<TwitterStatusCollection>(TwitterFavorite.List(account.OAuthTokens, new ListFavoritesOptions { UserNameOrId = screenName, Count = 50 }));
        }

        // お気に入りは新しい順に並ばないので毎回全件取得する
        protected override void SetSinceStatusId(Decimal id) {
        }
    }
}
