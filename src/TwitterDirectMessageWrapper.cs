/*
 * Adapts a direct message to the common tweet interface. The sender is reported as the user and
 * the recipient as the reply target, with no source, favorite state or reply status. It derives
 * from TweetWrapper directly rather than the status base, and it overrides deletion to remove the
 * message through the account's tokens.
 */
namespace Twixplorer
{
    using System;
    using Twitterizer;

    public class TwitterDirectMessageWrapper : TweetWrapper
    {
        private TwitterDirectMessage directMessage;

        public override decimal Id
        {
            get { return this.directMessage.Id; }
            protected set { }
        }

        public override string Text
        {
            get { return this.directMessage.Text; }
            protected set { }
        }

        public override TwitterUser User
        {
            get { return this.directMessage.Sender; }
            protected set { }
        }

        public override string Source
        {
            // A direct message has no client application, so an empty string is returned.
            get { return ""; }
            protected set { }
        }

        public override DateTime CreatedDate
        {
            get { return this.directMessage.CreatedDate; }
            protected set { }
        }

        public override bool? IsFavorited
        {
            get { return null; }
            protected set { }
        }

        public override decimal? InReplyToStatusId
        {
            get { return null; }
            protected set { }
        }

        public override decimal? InReplyToUserId
        {
            // The recipient fills the reply fields, so a message reads as addressed to them.
            get { return this.directMessage.Recipient.Id; }
            protected set { }
        }

        public override string InReplyToScreenName
        {
            get { return this.directMessage.Recipient.ScreenName; }
            protected set { }
        }

        public override bool IsFullContent
        {
            get { return true; }
        }

        public TwitterDirectMessageWrapper(TwitterDirectMessage directMessage)
        {
            this.directMessage = directMessage;
            this.IncludeItems = this.CreateIncludeItems();
        }

        /// <summary>
        /// Always true, whatever the screen name.
        /// </summary>
        public override bool IsDeletable(string screenName)
        {
            return true;
        }

        public override void Delete(Account account)
        {
            // Deletes the message with the account's OAuth tokens and no extra options.
            this.directMessage.Delete(account.OAuthTokens, null);
        }
    }
}
