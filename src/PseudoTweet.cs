/*
 * Represents a tweet assembled from plain values rather than from an API object; PickupTimeline
 * uses it for scraped entries. The properties are stored directly, and a zero id marks a tweet
 * without a real id. The shorter constructors pass null for the reply fields they omit, and all of
 * them chain into the full one, which sets every field before building the included items.
 */
namespace Twixplorer
{
    using System;
    using Twitterizer;

    public class PseudoTweet : TweetWrapper.TwitterStatusBase
    {
        /// <summary>
        /// Unlike the other wrappers, these properties keep real storage, so the values given to
        /// the constructor are the ones reported.
        /// </summary>
        public override decimal Id { get; protected set; }

        public override string Text { get; protected set; }

        public override TwitterUser User { get; protected set; }

        public override string Source { get; protected set; }

        public override DateTime CreatedDate { get; protected set; }

        /// <summary>
        /// No constructor sets this, so it stays null (unknown).
        /// </summary>
        public override bool? IsFavorited { get; protected set; }

        public override decimal? InReplyToStatusId { get; protected set; }

        public override decimal? InReplyToUserId { get; protected set; }

        public override string InReplyToScreenName { get; protected set; }

        public override bool HasId { get; set; }

        public PseudoTweet(decimal id, string text, TwitterUser user, string source, DateTime createdDate, decimal? inReplyToUserId, string inReplyToScreenName, decimal? inReplyToStatusId)
        {
            this.Id = id;
            this.Text = text;
            this.User = user;
            this.Source = source;
            this.CreatedDate = createdDate;
            this.InReplyToUserId = inReplyToUserId;
            this.InReplyToScreenName = inReplyToScreenName;
            this.InReplyToStatusId = inReplyToStatusId;
            // An id of 0 means no real id: PickupTimeline passes 0 for ids it could not convert.
            this.HasId = id != 0;

            // Built last, because it reads the Text and other fields assigned above.
            this.IncludeItems = CreateIncludeItems();
        }

        public PseudoTweet(decimal id, string text, TwitterUser user, string source, DateTime createdDate, string inReplyToScreenName, decimal? inReplyToStatusId)
            : this(id, text, user, source, createdDate, null, inReplyToScreenName, inReplyToStatusId)
        {
        }

        public PseudoTweet(decimal id, string text, TwitterUser user, string source, DateTime createdDate, decimal? inReplyToUserId, decimal? inReplyToStatusId)
            : this(id, text, user, source, createdDate, inReplyToUserId, null, inReplyToStatusId)
        {
        }

        public PseudoTweet(decimal id, string text, TwitterUser user, string source, DateTime createdDate)
            : this(id, text, user, source, createdDate, null, null, null)
        {
        }
    }
}
