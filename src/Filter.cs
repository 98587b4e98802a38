/*
 * Parses a filter string, optionally prefixed by a mode name and '=', into a compiled regex and
 * the tweet field it is matched against.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Twixplorer
{
    class Filter
    {
        public enum ModeEnum
        {
            User,
            Text,
            Source,
            Link,
        }

        public Regex Pattern { get; private set; }
        public ModeEnum Mode { get; private set; }

        public Filter(string source)
        {
            // Splits only at the first '=', so "user=a=b" gives the mode "user" and the pattern
            // "a=b".
            var items = source.Split(new[] { '=' }, 2);
            string pattern;

            if(items.Length == 1)
            {
                pattern = source;
                Mode = ModeEnum.Text;
            }
            else
            {
                pattern = items[1];
                try
                {
                    Mode = (ModeEnum)Enum.Parse(typeof(ModeEnum), items[0], true);
                }
                catch(Exception)
                {
                    // An unknown prefix falls back to a text filter over the whole string, e.g.
                    // "foo=bar" matches tweet text against "foo=bar".
                    pattern = source;
                    Mode = ModeEnum.Text;
                }
            }

            Pattern = new Regex(pattern, RegexOptions.Compiled);
        }

        public bool IsMatch(TweetWrapper tweet)
        {
            switch(Mode)
            {
            case ModeEnum.User:
                return Pattern.IsMatch(tweet.User.ScreenName);

            case ModeEnum.Text:
                return Pattern.IsMatch(tweet.Text);

            case ModeEnum.Source:
                return Pattern.IsMatch(tweet.Source);

            case ModeEnum.Link:
                // True when any Uri include item's text matches; other kinds of include item are
                // ignored.
                return tweet.IncludeItems.Any(includeItem => (includeItem is TweetWrapper.IncludeItem.Uri) && Pattern.IsMatch(includeItem.Text));
            }

            return false;
        }
    }
}
