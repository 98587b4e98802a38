// Stand-in for the Twitterizer library, working on a local XML store (see Store.cs):
// the tokens and the options of the calls.
using System.Collections.ObjectModel;

namespace Twitterizer
{
    public class OAuthTokens
    {
        public string AccessToken { get; set; }
        public string AccessTokenSecret { get; set; }
    }

    public class OptionalProperties { }

    public class StatusUpdateOptions : OptionalProperties
    {
        public decimal InReplyToStatusId { get; set; }
    }

    public class TimelineOptions : OptionalProperties
    {
        /// <summary>0 means the service's default, 20.</summary>
        public int Count { get; set; }
        public bool SkipUser { get; set; }
        public bool IncludeRetweets { get; set; }
        public decimal SinceStatusId { get; set; }
    }

    public class UserTimelineOptions : TimelineOptions
    {
        /// <summary>null means the caller's own account.</summary>
        public string ScreenName { get; set; }
        public decimal MaxStatusId { get; set; }
    }

    public class RetweetsOfMeOptions : OptionalProperties
    {
        public int Count { get; set; }
        public decimal SinceStatusId { get; set; }
    }

    public class FollowersOptions : OptionalProperties
    {
        public FollowersOptions() { Cursor = -1; }
        /// <summary>null means the caller's own account.</summary>
        public string ScreenName { get; set; }
        /// <summary>-1: the first page; otherwise a NextCursor of the page before.</summary>
        public long Cursor { get; set; }
    }

    public class ListFavoritesOptions : OptionalProperties
    {
        /// <summary>A screen name or a numeric id; null means the caller's own account.</summary>
        public string UserNameOrId { get; set; }
        public int Count { get; set; }
    }

    public class ListStatusesOptions : OptionalProperties
    {
        public int Count { get; set; }
    }

    public enum SearchOptionsResultType
    {
        Mixed,
        Recent,
        Popular,
    }

    public class SearchOptions : OptionalProperties
    {
        public SearchOptionsResultType ResultType { get; set; }
        /// <summary>0 means the service's default, 15.</summary>
        public int NumberPerPage { get; set; }
        /// <summary>"ja": only texts in Japanese.</summary>
        public string Language { get; set; }
        public decimal SinceId { get; set; }
    }
}

namespace Twitterizer.Streaming
{
    public class UserStreamOptions
    {
        public UserStreamOptions() { Follow = new Collection<string>(); }
        /// <summary>User ids whose new statuses the stream delivers.</summary>
        public Collection<string> Follow { get; set; }
        public bool AllReplies { get; set; }
    }
}
