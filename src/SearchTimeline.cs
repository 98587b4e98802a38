/*
 * A timeline that runs a Twitter search. The constructor turns a Query into a search phrase,
 * search options, a title, a browse URI and an optional hashtag footer. Each reload searches
 * synchronously and delivers the results oldest-first, reusing cached wrappers where they exist.
 * It then moves SinceId forward so the next reload asks only for later results. Posts from this
 * timeline get the footer appended, and the allowed length shrinks by the footer's length.
 */
using System;
using System.Linq;
using System.Text;
using Twitterizer;

namespace Twixplorer
{
    public class SearchTimeline : ManualReloadableTimeline
    {
        private string query;
        private SearchOptions options;
        /// <summary>
        /// This stays empty unless the query is a single hashtag.
        /// </summary>
        private string footer = "";
        public struct Query
        {
            public string Text { get; set; }
            public bool IsIncludeRetweets { get; set; }
            public bool IsOnlyJapanese { get; set; }
        }

        public SearchTimeline(Account account, Query query)
            : base(account)
        {
            // For example, "#foo" gives the footer " #foo", while "#foo bar" contains a space and
            // gives no footer.
            if (query.Text.StartsWith("#") && !query.Text.Contains(" "))
            {
                footer += " " + query.Text;
            }

            var queryPhrase = new StringBuilder(query.Text);
            // For example, "cats" with retweets excluded becomes "cats -include:retweets".
            if (!query.IsIncludeRetweets)
                queryPhrase.Append(" -include:retweets");
            this.query = queryPhrase.ToString();
            this.options = new SearchOptions()
            {
                ResultType = SearchOptionsResultType.Recent,
                NumberPerPage = 50
            };
            if (query.IsOnlyJapanese)
                this.options.Language = "ja";
            // The title shows the text as the user typed it. The URI uses the built phrase,
            // escaped, and adds "&lang=ja" only for Japanese-only searches.
            Title = "Search \"" + query.Text + "\"";
            BrowseUri = string.Format("http://search.twitter.com/search?q={0}{1}",
                Uri.EscapeDataString(this.query), query.IsOnlyJapanese ? "&lang=ja" : "");
        }
        protected override void ReloadLogic()
        {
            // A failed search throws. The reload thread catches the exception and shows it as a
            // balloon.
            var searchResult = TwitterSearch.Search(query, options);
            account.UpdateRateLimiting(searchResult.RateLimiting);
            if (searchResult.Result != RequestResult.OK)
            {
                throw new TwitterTimelineException(searchResult.ErrorMessage);
            }

            TwitterSearchResult newestStatus = null;
            // The response is reversed, so the last item passed to the selector, which is what
            // newestStatus ends up holding, is the response's first element. A tweet already in
            // the account cache reuses that wrapper instead of creating a new one.
            OnStatusReceivedCollection(searchResult.ResponseObject.Reverse(), status =>
                {
                    newestStatus = status;
                    if (account.Caches.ContainsKey(status.Id))
                    {
                        return account.Caches[status.Id];
                    }
                    else
                    {
                        return new TwitterSearchResultWrapper(status);
                    }
                });
            // When a search returns nothing, the previous SinceId is kept.
            if (newestStatus != null)
                options.SinceId = newestStatus.Id;
        }

        public override int MaxPostLength
        {
            get
            {
                // For example, with the footer " #foo" (5 characters) the limit becomes 140 − 5 =
                // 135.
                return base.MaxPostLength - footer.Length;
            }
        }

        public override bool Post(string text)
        {
            return base.Post(text + footer);
        }
    }
}
