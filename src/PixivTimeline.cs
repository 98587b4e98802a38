/*
 * Timeline of a Pixiv member's illustrations: StartLogic fetches one page of the member's list as
 * CSV with the account's Pixiv login and turns each row into a PseudoTweet passed to the base
 * class.
 */
using System;
using System.Text;
using Twitterizer;

namespace Twixplorer
{
    public class PixivTimeline : Twixplorer.Timeline
    {
        private Decimal id;
        private Int32 page;

        public PixivTimeline(Account account, Decimal id)
            : base(account)
        {
            this.id = id;
            this.page = 0;

            this.Title = id + "'s Pixiv Timeline";
            this.BrowseUri = String.Format("http://www.pixiv.net/member_illust.php?id={0}", id);
        }

        protected override void StartLogic()
        {
            PixivWebClient client = new PixivWebClient(this.account.Pixiv.UserId, this.account.Pixiv.Password, 3000)
                {
                    Encoding = Encoding.UTF8
                };
            String uri = String.Format("http://iphone.pxv.jp/iphone/member_illust.php?id={0}&p={1}", this.id, this.page);
            String csv = client.SendCommand(uri);

            // Each CSV row is read by column position: the text joins columns 3 and 8 with an
            // illustration link built from column 0, column 24 is the screen name, and column 12
            // the creation date, parsed with the current culture so an unreadable date throws.
            base.OnStatusReceivedCollection(PixivWebClient.ConvertPixivCSV(csv), line =>
            {
                String text = String.Format("{0}\r\n{1}\r\nhttp://www.pixiv.net/member_illust.php?mode=medium&illust_id={2}", line[3], line[8], line[0]);
                TwitterUser user = new TwitterUser
                {
                    ScreenName = line[24],
                    ProfileBackgroundImageLocation = String.Empty,
                };
                DateTime createdDate = DateTime.Parse(line[12]);
                return new PseudoTweet(0, text, user, "pixiv", createdDate);
            });
        }
    }
}
