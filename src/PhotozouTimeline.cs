/*
 * A Photozou user's public photos as tweets, read from Photozou's photo_list_public API (XML): one
 * tweet per photo, its title followed by the photo's page.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Xml;
using Twitterizer;

namespace Twixplorer
{
    /// <summary>
    /// Fetches the photo list once per StartLogic call and turns each photo node into a
    /// PseudoTweet.
    /// </summary>
    public class PhotozouTimeline : Timeline
    {
        private Decimal userId;

        public PhotozouTimeline(Account account, Decimal userId)
            : base(account)
        {
            this.userId = userId;
            this.Title = userId + "'s Photozou Timeline";
            this.BrowseUri = String.Format("http://photozou.jp/photo/top/{0}", userId);
        }

        protected override void StartLogic()
        {
            WebClient client = new WebClient { Encoding = Encoding.UTF8 };
            XmlDocument doc = new XmlDocument();
            // No external DTDs or entities are fetched while the answer is parsed.
            doc.XmlResolver = null;
            doc.LoadXml(client.DownloadString(String.Format("http://api.photozou.jp/rest/photo_list_public?type=public&user_id={0}", userId)));

            // All photos share one TwitterUser whose screen name is the numeric user id.
            TwitterUser user = new TwitterUser { ScreenName = userId.ToString() };
            base.OnStatusReceivedCollection(doc.SelectNodes("/rsp/info/photo").Cast<XmlNode>(), photo =>
            {
                // Each photo node needs photo_title, photo_id and regist_time children. The text
                // is the title, a space, then the photo page address built from userId and
                // photo_id.
                String text = String.Format("{0} http://photozou.jp/photo/show/{1}/{2}", photo.SelectSingleNode("photo_title").InnerText, userId, photo.SelectSingleNode("photo_id").InnerText);
                // Parsed with the current culture.
                DateTime createdDate = DateTime.Parse(photo.SelectSingleNode("regist_time").InnerText);
                return new PseudoTweet(0, text, user, "Photozou", createdDate);
            });
        }
    }
}
