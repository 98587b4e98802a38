/*
 * Scrapes a public tweet-collection page into a timeline by downloading its HTML, reading the
 * collection title and matching each listed tweet with regular expressions. Each match either
 * reuses a wrapper already in the account's cache or becomes a PseudoTweet built from the scraped
 * fields, and the result goes to OnStatusReceived. The idSet field lives as long as the timeline,
 * so a second StartLogic call only emits tweets it hasn't emitted before.
 */
namespace Twixplorer
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Text;
    using System.Text.RegularExpressions;
    using Twitterizer;

    public class PickupTimeline : Timeline
    {
        private decimal togetterId;
        /// <summary>
        /// Only the keys matter: a key means the status id was already emitted by this timeline.
        /// </summary>
        private Dictionary<decimal, bool> idSet = new Dictionary<decimal, bool>(); // stubbing HashSet

        readonly Regex TitlePattern = new Regex("<a class=\"info_title\" [^>]*>(?<title>.*?)</a>", RegexOptions.Compiled | RegexOptions.Singleline);
        readonly Regex StatusesPattern = new Regex("<li class='list_item'>.*?<div class='list_img_wrap'><a href=\"/id/(?<screenName>[^\"]*)\"><img class='twttrimg' src='(?<profileImageLocation>[^']*)' alt='[^']*'/></a></div>.*?<div class='tweet'>(?<text>.*?)</div>\\s*<div class='status'>\\s*<a href='http://twitter.com/[^/]*/status/(?<id>[^']*)'>[^<]*</a><br>\\s*<span>(?<createdDate>[^<]*)</span>\\s*</div>.*?</li>", RegexOptions.Compiled | RegexOptions.Singleline);

        public PickupTimeline(Account account, decimal id)
            : base(account)
        {
            this.togetterId = id;
            this.Title = "Pickups";
            this.BrowseUri = string.Format("http://togetter.com/li/{0}", this.togetterId);
        }

        protected override void StartLogic()
        {
            string uri = string.Format("http://togetter.com/li/{0}", this.togetterId);
            WebClient client = new WebClient();
            client.Encoding = Encoding.UTF8;
            string content = client.DownloadString(uri);

            // When the title pattern finds nothing, the group value is an empty string, so the
            // title becomes Pickups "".
            string title = this.TitlePattern.Match(content).Groups["title"].Value;
            this.Title = "Pickups \"" + title + "\"";

            foreach (Match m in this.StatusesPattern.Matches(content))
            {
                decimal id;
                // An id in exponent form is not converted and gets 0. That skips deduplication and
                // the cache, and it makes the PseudoTweet report HasId as false.
                if (m.Groups["id"].Value.Contains("E")) // to avoid overflow
                {
                    id = 0;
                }
                else
                {
                    id = Convert.ToDecimal(m.Groups["id"].Value);
                    // The id is recorded before the cache lookup, so a cached status is also
                    // emitted only once.
                    if (this.idSet.ContainsKey(id))
                    {
                        continue;
                    }

                    this.idSet[id] = true;

                    if (this.account.Caches.ContainsKey(id))
                    {
                        // A cached wrapper keeps its full data rather than the reduced fields
                        // scraped from the page.
                        base.OnStatusReceived(this.account.Caches[id]);
                        continue;
                    }
                }

                // cannot create anonymous method because m is modified in the loop.
                string text = m.Groups["text"].Value;
                // remove a or span element.
                text = Regex.Replace(text, "<(a|span) [^>]*>|</(a|span)>", "");
                // org.Unescape
                text = text.Replace("&quot;", "\"").Replace("&gt;", ">").Replace("&lt;", "<");

                // The user carries only the screen name and avatar location from the page; no user
                // id is set.
                TwitterUser user = new TwitterUser() { ScreenName = m.Groups["screenName"].Value, ProfileImageLocation = m.Groups["profileImageLocation"].Value };
                // The page time has no zone, so a +9:00 offset is appended before parsing.
                DateTime createdDate = DateTime.Parse(m.Groups["createdDate"].Value + " +9:00");

                PseudoTweet pseudo = new PseudoTweet(id, text, user, "", createdDate);
                base.OnStatusReceived(pseudo);
            }
        }
    }
}
