/*
 * Adapts a TwitterStatus to the common tweet interface. When the status is a retweet, content
 * properties and the favorite and retweet actions all forward to a wrapper for the original status
 * obtained from the account. UpdateDate and UpdateUser always describe the outer status. The
 * constructor decides retweet or not first, then builds the included items and the filter flag,
 * both of which read the forwarded properties.
 */
namespace Twixplorer
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Security.Permissions;
    using Twitterizer;
    using Twitterizer.Entities;

    #endregion

    public class TwitterStatusWrapper : TweetWrapper.TwitterStatusBase
    {
        #region Class Data Members

        private TwitterStatus status;
        /// <summary>
        /// Null unless the status carries a RetweetedStatus; IsRetweet is set at the same time.
        /// </summary>
        private TwitterStatusWrapper retweetedStatus;

        #endregion

        #region Class Properties

        /// <value>The Id.</value>
        public override decimal Id
        {
            get
            {
                if (!this.IsRetweet)
                {
                    return this.status.Id;
                }
                else
                {
                    return this.retweetedStatus.Id;
                }
            }

            protected set { }
        }

        /// <value>The text.</value>
        public override string Text
        {
            get
            {
                if (!this.IsRetweet)
                {
                    return this.status.Text;
                }
                else
                {
                    return this.retweetedStatus.Text;
                }
            }

            protected set { }
        }

        /// <value>The user.</value>
        public override TwitterUser User
        {
            get
            {
                if (!this.IsRetweet)
                {
                    return this.status.User;
                }
                else
                {
                    return this.retweetedStatus.User;
                }
            }

            protected set { }
        }

        /// <value>The client application.</value>
        public override string Source
        {
            get
            {
                if (!this.IsRetweet)
                {
                    return this.status.Source;
                }
                else
                {
                    return this.retweetedStatus.Source;
                }
            }

            protected set { }
        }

        /// <value>The created date.</value>
        public override DateTime CreatedDate
        {
            get
            {
                if (!this.IsRetweet)
                {
                    return this.status.CreatedDate;
                }
                else
                {
                    return this.retweetedStatus.CreatedDate;
                }
            }

            protected set { }
        }

        public override bool? IsFavorited
        {
            get
            {
                if (!this.IsRetweet)
                {
                    return this.status.IsFavorited;
                }
                else
                {
                    return this.retweetedStatus.IsFavorited;
                }
            }

            // Writes to whichever object the getter reads, so favoriting through a retweet marks
            // the original.
            protected set
            {
                if (this.IsRetweet)
                {
                    this.retweetedStatus.IsFavorited = value;
                }
                else
                {
                    this.status.IsFavorited = value;
                }
            }
        }

        /// <value>The in reply to status id.</value>
        public override decimal? InReplyToStatusId
        {
            get
            {
                if (!this.IsRetweet)
                {
                    return this.status.InReplyToStatusId;
                }
                else
                {
                    return this.retweetedStatus.InReplyToStatusId;
                }
            }
            protected set {}
        }

        /// <value>The in reply to user id.</value>
        public override decimal? InReplyToUserId
        {
            get
            {
                if (!this.IsRetweet)
                {
                    return this.status.InReplyToUserId;
                }
                else
                {
                    return this.retweetedStatus.InReplyToUserId;
                }
            }
            protected set { }
        }

        /// <summary>
        /// Gets the in reply to screen name.
        /// </summary>
        /// <value>The in reply to screen name.</value>
        public override string InReplyToScreenName
        {
            get
            {
                if (!this.IsRetweet)
                {
                    return this.status.InReplyToScreenName;
                }
                else
                {
                    return this.retweetedStatus.InReplyToScreenName;
                }
            }
            protected set { }
        }

        public override bool? IsRetweeted
        {
            get
            {
                if (!this.IsRetweet)
                {
                    // A plain status keeps this flag in the base class's storage, not in the
                    // TwitterStatus.
                    return base.IsRetweeted;
                }
                else
                {
                    return this.retweetedStatus.IsRetweeted;
                }
            }

            protected set
            {
                if (this.IsRetweet)
                {
                    this.retweetedStatus.IsRetweeted = value;
                }
                else
                {
                    base.IsRetweeted = value;
                }
            }
        }

        public override bool IsFullContent
        {
            get { return true; }
        }

        /// <summary>
        /// For a retweet this is when it was retweeted, not when the original was posted.
        /// </summary>
        public override DateTime UpdateDate
        {
            get { return this.status.CreatedDate; }
        }

        /// <summary>
        /// For a retweet this is the retweeting user; for example, if A retweets B, User is B and
        /// UpdateUser is A.
        /// </summary>
        public override TwitterUser UpdateUser
        {
            get { return this.status.User; }
        }

        #endregion

        #region Class Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="TwitterStatusWrapper"/> class.
        /// </summary>
        /// <param name="status">The status.</param>
        public TwitterStatusWrapper(TwitterStatus status, Account account)
        {
            this.status = status;
            if (status.RetweetedStatus != null)
            {
                // Set before CreateIncludeItems and IsFiltering run, because both read Text and
                // the other properties that forward to the original.
                this.retweetedStatus = account.GetTwitterStatusWrapper(status.RetweetedStatus, false);
                this.IsRetweet = true;
            }
            this.IncludeItems = this.CreateIncludeItems();
            this.IsFiltered = Program.IsFiltering(this);
        }

        #endregion

        #region Other Methods

        /// <summary>
        /// Replaces the status only when its id matches the stored status's own id; otherwise it
        /// returns false and changes nothing. IncludeItems, IsFiltered and retweetedStatus stay as
        /// the constructor built them.
        /// </summary>
        public bool Update(TwitterStatus status)
        {
            if (status.Id != this.status.Id)
            {
                return false;
            }
            this.status = status;
            return true;
        }

        protected override ReadOnlyCollection<IncludeItem> CreateIncludeItems()
        {
            var list = new List<IncludeItem>();
            // A retweet's items come from the original, whose Text is the one shown.
            var entities = (this.IsRetweet ? this.retweetedStatus.status : this.status).Entities;
            if (entities == null)
            {
                return base.CreateIncludeItems();
            }

            foreach (var item in entities)
            {
                if (item is TwitterMediaEntity)
                {
                    var entity = item as TwitterMediaEntity;
                    list.Add(IncludeItem.Uri.Factory(this, entity.MediaUrl));
                }
                else if (item is TwitterUrlEntity)
                {
                    var entity = item as TwitterUrlEntity;
                    list.Add(IncludeItem.Uri.Factory(this, entity.ExpandedUrl ?? entity.Url));
                }
                else if (item is TwitterMentionEntity)
                {
                    var entity = item as TwitterMentionEntity;
                    list.Add(new IncludeItem.User(this, "@" + entity.ScreenName, entity.ScreenName));
                }
                else if (item is TwitterHashTagEntity)
                {
                    var entity = item as TwitterHashTagEntity;
                    list.Add(new IncludeItem.Hashtag(this, "#" + entity.Text));
                }
            }

            // Entityにタグされていない場合をサポート
            IncludeItem.User.AddToCollection(this, this.Text, list, true);

            return list.AsReadOnly();
        }

        /// <summary>
        /// Deleting a retweet undoes the retweet on the original rather than deleting a status.
        /// </summary>
        public override void Delete(Account account)
        {
            if (this.IsRetweet)
            {
                this.Retweet(account, false);
            }
            else
            {
                base.Delete(account);
            }
        }

        #region Favorite Methods

        public override bool IsFavoritable(string screenName)
        {
            if (this.IsRetweet)
            {
                return this.retweetedStatus.IsFavoritable(screenName);
            }
            else
            {
                return base.IsFavoritable(screenName);
            }
        }

        public override void SetFavorite(Account account, bool value)
        {
            if (this.IsRetweet)
            {
                this.retweetedStatus.SetFavorite(account, value);
            }
            else
            {
                base.SetFavorite(account, value);
            }
        }

        #endregion

        #region Retweet Methods

        public override bool IsRetweetable(string screenName)
        {
            if (this.IsRetweet)
            {
                return this.retweetedStatus.IsRetweetable(screenName);
            }
            else
            {
                return base.IsRetweetable(screenName);
            }
        }

        public override void Retweet(Account account, bool value)
        {
            if (this.IsRetweet)
            {
                this.retweetedStatus.Retweet(account, value);
            }
            else
            {
                base.Retweet(account, value);
            }
        }

        #endregion

        #endregion
    }
}
