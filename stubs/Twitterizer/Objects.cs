// Stand-in for the Twitterizer library, working on a local XML store (see Store.cs):
// the data classes, collections, entities and responses the program reads.
using System;
using System.Collections.ObjectModel;
using Twitterizer.Core;
using Twitterizer.Entities;

namespace Twitterizer.Core
{
    public interface ITwitterObject { }

    public class TwitterCollection<T> : Collection<T>, ITwitterObject { }
}

namespace Twitterizer.Entities
{
    public abstract class TwitterEntity { }

    public class TwitterEntityCollection : Collection<TwitterEntity> { }

    public class TwitterMediaEntity : TwitterEntity
    {
        public string MediaUrl { get; set; }
    }

    public class TwitterUrlEntity : TwitterEntity
    {
        public string Url { get; set; }
        public string ExpandedUrl { get; set; }
    }

    public class TwitterMentionEntity : TwitterEntity
    {
        public string ScreenName { get; set; }
    }

    public class TwitterHashTagEntity : TwitterEntity
    {
        public string Text { get; set; }
    }
}

namespace Twitterizer
{
    /// <summary>
    /// This stub has only six results, with OK being the same value as Success; Twitterizer's own
    /// RequestResult also names further outcomes, such as being rate limited or failing to connect.
    /// </summary>
    public enum RequestResult
    {
        Success = 0,
        OK = Success,
        Unknown,
        BadRequest,
        Unauthorized,
        FileNotFound,
    }

    public class RateLimiting
    {
        public int Remaining { get; set; }
        public int Total { get; set; }
        public DateTime ResetDate { get; set; }
    }

    public class TwitterResponse<T>
    {
        public RequestResult Result { get; set; }
        public T ResponseObject { get; set; }
        public string ErrorMessage { get; set; }
        public RateLimiting RateLimiting { get; set; }
    }

    public class TwitterAsyncResponse<T> : TwitterResponse<T>
    {
        public string Content { get; set; }
    }

    public partial class TwitterUser : ITwitterObject
    {
        public decimal Id { get; set; }
        public string ScreenName { get; set; }
        public string Name { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
        public string ProfileImageLocation { get; set; }
        public string ProfileBackgroundImageLocation { get; set; }
        public DateTime? CreatedDate { get; set; }
        public int NumberOfFollowers { get; set; }
        public int NumberOfFriends { get; set; }
        public int NumberOfStatuses { get; set; }
        /// <summary>The user's latest status (its User is not filled).</summary>
        public TwitterStatus Status { get; set; }
    }

    public partial class TwitterStatus : ITwitterObject
    {
        public decimal Id { get; set; }
        public string Text { get; set; }
        public TwitterUser User { get; set; }
        public string Source { get; set; }
        public DateTime CreatedDate { get; set; }
        public bool? IsFavorited { get; set; }
        public decimal? InReplyToStatusId { get; set; }
        public decimal? InReplyToUserId { get; set; }
        public string InReplyToScreenName { get; set; }
        public TwitterStatus RetweetedStatus { get; set; }
        public TwitterEntityCollection Entities { get; set; }
    }

    public class TwitterSearchResult : ITwitterObject
    {
        public decimal Id { get; set; }
        /// <summary>HTML-escaped, as the search service sent it.</summary>
        public string Text { get; set; }
        /// <summary>HTML-escaped, as the search service sent it.</summary>
        public string Source { get; set; }
        public DateTime CreatedDate { get; set; }
        public decimal? FromUserId { get; set; }
        public string FromUserScreenName { get; set; }
        public string ProfileImageLocation { get; set; }
        public decimal? ToUserId { get; set; }
        public string ToUserScreenName { get; set; }
    }

    public partial class TwitterDirectMessage : ITwitterObject
    {
        public decimal Id { get; set; }
        public string Text { get; set; }
        public TwitterUser Sender { get; set; }
        public TwitterUser Recipient { get; set; }
        public DateTime CreatedDate { get; set; }
    }

    public class TwitterStatusCollection : TwitterCollection<TwitterStatus> { }

    public class TwitterUserCollection : TwitterCollection<TwitterUser>
    {
        /// <summary>Cursor of the next page; 0 when this is the last page.</summary>
        public long NextCursor { get; set; }
    }

    public class TwitterSearchResultCollection : TwitterCollection<TwitterSearchResult> { }

    /// <summary>
    /// In this stub the class is empty and holds nothing, while in Twitterizer it is a collection
    /// of numeric ids.
    /// </summary>
    public class TwitterIdCollection { }
}
