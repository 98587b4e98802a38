/*
 * A user's Twitpic photos as tweets, read from Twitpic's users/show API (XML): one tweet per image,
 * its message followed by the image's link.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Xml;
using Twitterizer;

namespace Twixplorer
{
    public class TwitpicUserTimeline : Timeline
    {
        private String screenName;

        public TwitpicUserTimeline(Account account, String screenName)
            : base(account)
        {
            this.screenName = screenName;
            this.propertyScreenName = screenName;
            this.Title = screenName + "'s Twitpic Timeline";
            this.BrowseUri = String.Format("http://twitpic.com/photos/{0}", screenName);
        }

        /// <summary>
        /// Runs synchronously, so a failed download, malformed XML or a missing message, short_id
        /// or timestamp element throws out of here.
        /// </summary>
        protected override void StartLogic()
        {
            WebClient client = new WebClient { Encoding = Encoding.UTF8 };
            XmlDocument doc = new XmlDocument();
            // With no resolver, a DTD or external entity in the response is not fetched.
            doc.XmlResolver = null;
            // Escaped so that a name with spaces or '&' stays one query value.
            doc.LoadXml(client.DownloadString(String.Format("http://api.twitpic.com/2/users/show.xml?username={0}", Uri.EscapeDataString(screenName))));

            // One author object, holding only the screen name, is shared by every image's tweet.
            TwitterUser user = new TwitterUser { ScreenName = screenName };
            base.OnStatusReceivedCollection(doc.SelectNodes("/user/images/image").Cast<XmlNode>(), image =>
            {
                String text = String.Format("{0} http://twitpic.com/{1}", image.SelectSingleNode("message").InnerText, image.SelectSingleNode("short_id").InnerText);
                // Parsed with the current culture; an unreadable timestamp throws FormatException.
                DateTime createdDate = DateTime.Parse(image.SelectSingleNode("timestamp").InnerText);
                return new PseudoTweet(0, text, user, "Twitpic", createdDate);
            });
        }
    }
}
