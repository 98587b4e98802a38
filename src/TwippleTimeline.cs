/*
 * Reads a user's image posts by scraping Twipple's user pages with regular expressions, turning
 * each post into a PseudoTweet for the base timeline. Each reload walks pages from 1 onward and
 * stops at the first page with no entries or at the newest image remembered from the previous
 * reload, so only newer posts are reported.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Twitterizer;

namespace Twixplorer {
    public class TwippleTimeline : ManualReloadableTimeline {
        private String screenName;
        /// <summary>
        /// Link of the newest image reported by the previous reload; null before the first.
        /// </summary>
        private String newestImage;

        public TwippleTimeline(Account account, String screenName)
            : base(account) {
            this.screenName = screenName;
            this.propertyScreenName = screenName;
            this.Title = screenName + "'s Twipple Timeline";
            this.BrowseUri = String.Format("http://p.twipple.jp/user/{0}", screenName);
        }

        /// <summary>
        /// The local newestImage records the first link seen in this run; the finally block stores
        /// it even on an early return or an exception, and keeps the previous value when this run
        /// saw none.
        /// </summary>
        protected override void ReloadLogic() {
            String newestImage = null;
            try {
                // Entryの取得
                Int32 page = 1;
                while (true) {
                    String uri = String.Format("http://p.twipple.jp/user/{0}/{1}", screenName, page);
                    WebClient webClient = new WebClient { Encoding = Encoding.UTF8 };
                    String webPage = webClient.DownloadString(uri);
                    TwitterUser user = new TwitterUser { ScreenName = screenName };
                    IEnumerable<Match> matches = EntriesPattern.Matches(webPage).Cast<Match>();
                    if (matches.Count() == 0)
                        break;

                    foreach (Match match in matches) {
                        String text = TextPattern.Match(match.Value).Groups[1].Value.Trim();

                        String id = ImagePattern.Match(match.Value).Groups[1].Value;
                        // Reaching the previous run's newest image means every later entry was
                        // already reported.
                        if (id == this.newestImage)
                            return;

                        if (newestImage == null)
                            newestImage = id;

                        // Parses the 12-hour en-US form "MMM dd, yyyy at hh:mm tt"; the page time
                        // is JST, so 9 hours are subtracted to get UTC before converting to local
                        // time. An empty or differently shaped match throws FormatException,
                        // ending the reload.
                        DateTime createdDate = DateTime.ParseExact(CreatedDatePattern.Match(match.Value).Groups[1].Value, @"MMM dd, yyyy \a\t hh:mm tt", culture);
                        createdDate = DateTime.SpecifyKind(createdDate.AddHours(-9), DateTimeKind.Utc).ToLocalTime();

                        base.OnStatusReceived(new PseudoTweet(0, String.Format("{0} {1}", text, id), user, "", createdDate));
                    }

                    page++;
                }
            }
            finally {
                this.newestImage = newestImage ?? this.newestImage;
            }
        }

        /// <summary>
        /// Each match runs from one photoList element up to the next one or the nextFoot div, found
        /// by lookahead so the next entry is not consumed.
        /// </summary>
        private static readonly Regex EntriesPattern = new Regex(@"<(?<tag>\w+) [^>]*class=""photoList""[^>]*>.*?(?=<(?<tag>\w+) [^>]*class=""photoList""[^>]*>|<div id=""nextFoot"">)", RegexOptions.Compiled | RegexOptions.Singleline);
        /// <summary>
        /// Captures the href of the first link that wraps an img, used as the image id.
        /// </summary>
        private static readonly Regex ImagePattern = new Regex(@"<a [^>]*href=""([^""]*)""[^>]*>\s*<img", RegexOptions.Compiled | RegexOptions.Singleline);
        private static readonly Regex TextPattern = new Regex(@"<p class=""tweet"">(.*?)</p>", RegexOptions.Compiled | RegexOptions.Singleline);
        private static readonly Regex CreatedDatePattern = new Regex(@">\s+([^>]*?) JST", RegexOptions.Compiled | RegexOptions.Singleline);
        private static readonly CultureInfo culture = new CultureInfo("en-US");
    }
}
