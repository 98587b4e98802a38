/*
 * Table-driven checks of the rules under the web previews, needing neither the stub server nor any
 * form. They cover the service Service.Factory picks for a URL, how ConvertPixivCSV splits quoted
 * CSV into rows, and the file name Network.GetUriFileName takes from a URI.
 */
using System.Linq;
using Twixplorer.Utils;
using Xunit;
using Service = Twixplorer.TweetWrapper.IncludeItem.Uri.Service;

namespace Twixplorer.Tests
{
    /// <summary>The rules the web previews rest on: which service a link is, pixiv's CSV, file names.</summary>
    public class WebRulesTests
    {
        [Theory]
        [InlineData("http://togetter.com/li/12", "Togetter")]
        [InlineData("http://m.togetter.com/li/12", "Togetter")]
        [InlineData("http://favotter.net/user/alice", "Favorited")]
        [InlineData("http://favstar.fm/users/alice", "Favorited")]
        [InlineData("http://favotter.net/status.php?id=5", "TwitterStatus")]
        [InlineData("http://twitpic.com/photos/alice", "Twitpic")]
        [InlineData("http://twitpic.com/1a2b/full", "Image Twitpic")]
        [InlineData("http://www.pixiv.net/member.php?id=5", "Pixiv")]
        [InlineData("http://www.pixiv.net/member_illust.php?id=5", "Pixiv")]
        [InlineData("http://www.pixiv.net/member_illust.php?mode=medium&illust_id=5", "Image Pixiv")]
        [InlineData("http://p.tl/i/5", "Image Pixiv")]
        [InlineData("http://photozou.jp/photo/top/7", "Photozou")]
        [InlineData("http://photozou.jp/photo/show/7/8", "Image Photozou")]
        [InlineData("http://p.twipple.jp/user/alice", "Twipple")]
        [InlineData("http://p.twipple.jp/AbC", "Image Twipple")]
        [InlineData("http://a-b.tumblr.com/post/1", "Reblog")]
        [InlineData("http://tmblr.co/Zx", "Reblog")]
        [InlineData("http://movapic.com/pic/ab12", "Image Default")]
        [InlineData("https://example.com/x.JPG", "Image Default")]
        [InlineData("http://example.com/x.jpg?size=big", "Service")]
        [InlineData("http://example.com/page", "Service")]
        public void LinkPatternsChooseTheService(string uri, string expected)
        {
            var service = Service.Factory(uri);
            var image = service as Service.Image;
            // Image services are reported as "Image " plus their Service value, others by type
            // name. A ".JPG" extension matches regardless of case, a query after ".jpg" falls back
            // to the plain Service, and movapic pages count as Image Default.
            Assert.Equal(expected, image != null ? "Image " + image.Service : service.GetType().Name);
        }

        [Theory]
        [InlineData("\"a\",\"b\"", "a|b")]
        [InlineData("\"a \"\"q\"\" b\",\"\"", "a \"q\" b|")]
        [InlineData("\"x,y\",\"z\"", "x,y|z")]
        [InlineData("\"1\"\r\n\r\n \n\"2\"\n", "1;2")]
        [InlineData("", "")]
        public void PixivCsvIsReadByQuotedFields(string csv, string rows)
        {
            // Rows are joined by ";" and fields by "|". Doubled quotes unescape, commas inside
            // quotes stay in the field, blank and whitespace-only lines are dropped, and empty
            // input yields no rows.
            Assert.Equal(rows, string.Join(";", PixivWebClient.ConvertPixivCSV(csv).Select(row => string.Join("|", row))));
        }

        [Theory]
        [InlineData("http://a/b/c.jpg", "c.jpg")]
        [InlineData("http://a/b/c.jpg?u=http://x/y.png", "c.jpg")]
        [InlineData("http://a/b/c.png#f/g", "c.png")]
        [InlineData("http://a/b/", "")]
        [InlineData("file:///tmp/x.tmp", "x.tmp")]
        public void UriFileNameIsTheLastPathSegment(string uri, string name)
        {
            // Query and fragment are ignored even when they contain slashes, and a path ending in
            // "/" gives an empty name.
            Assert.Equal(name, Network.GetUriFileName(uri));
        }
    }
}
