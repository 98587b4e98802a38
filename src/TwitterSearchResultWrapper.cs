/*
 * Adapts a search result to the common tweet interface. The author user is built from the result's
 * from-user fields, the addressed user is reported as the reply target, and no reply status or
 * favorite state is known. The constructor HTML-decodes the text and source in place before
 * building the included items and the filter flag.
 */
namespace Twixplorer
{
    using System;
    using Twitterizer;
    using System.Web;

    public class TwitterSearchResultWrapper : TweetWrapper.TwitterStatusBase
    {
        private TwitterSearchResult searchResult;
        /// <summary>
        /// Built once in the constructor, because the search result carries only the author's id,
        /// screen name and avatar location.
        /// </summary>
        private TwitterUser user;

        public override decimal Id
        {
            get { return this.searchResult.Id; }
            protected set { }
        }

        public override string Text
        {
            get { return this.searchResult.Text; }
            protected set { }
        }

        public override TwitterUser User
        {
            get { return this.user; }
            protected set { }
        }

        public override string Source
        {
            get { return this.searchResult.Source; }
            protected set { }
        }

        public override DateTime CreatedDate
        {
            get { return this.searchResult.CreatedDate; }
            protected set { }
        }

        /// <summary>
        /// A search result carries no favorite state, so it is reported as unknown.
        /// </summary>
        public override bool? IsFavorited
        {
            get { return null; }
            protected set { }
        }

        public override decimal? InReplyToStatusId
        {
            get { return null; }
            protected set { }
        }

        public override decimal? InReplyToUserId
        {
            // The result's to-user fields stand in for the reply target; no reply status id is
            // available.
            get { return this.searchResult.ToUserId; }
            protected set { }
        }

        public override string InReplyToScreenName
        {
            get { return this.searchResult.ToUserScreenName; }
            protected set { }
        }

        public TwitterSearchResultWrapper(TwitterSearchResult searchResult)
        {
            this.searchResult = searchResult;
            // FromUserId must have a value, since .Value is read here.
            this.user = new TwitterUser { Id = this.searchResult.FromUserId.Value, ScreenName = this.searchResult.FromUserScreenName, ProfileImageLocation = this.searchResult.ProfileImageLocation };

            // Twitterizer mistake
            this.searchResult.Text = HttpUtility.HtmlDecode(this.searchResult.Text);
            // The decoding mutates the search result object itself, and runs before the included
            // items and filtering read Text. For example, "&amp;" becomes "&".
            this.searchResult.Source = HttpUtility.HtmlDecode(this.searchResult.Source);

            this.IncludeItems = CreateIncludeItems();
            this.IsFiltered = Program.IsFiltering(this);
        }
    }
}
