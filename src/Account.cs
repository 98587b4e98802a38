/*
 * Holds one Twitter account's OAuth credentials, its logins for other services and a per-account
 * cache of status wrappers keyed by status id. Only the token strings, user id, screen name and
 * service accounts go to XML. The token properties forward to OAuthTokens, so loading an account
 * fills the tokens that API calls use. GetTwitterStatusWrapper creates and caches wrappers, and
 * UpdateRateLimiting stores each new rate limit and tells subscribers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Xml.Serialization;
using Twitterizer;

namespace Twixplorer
{
    /// <summary>
    /// Twitterのアカウントと、そのアカウントで取得したツイートのキャッシュ
    /// </summary>
    public class Account
    {
        /// <summary>
        /// Serializes the lookup-then-insert in GetTwitterStatusWrapper, so two threads that both
        /// miss cannot create two wrappers for one id.
        /// </summary>
        private readonly Object cachesLock = new Object();

        public String AccessToken
        {
            get { return this.OAuthTokens.AccessToken; }
            set { this.OAuthTokens.AccessToken = value; }
        }

        public String AccessTokenSecret
        {
            get { return this.OAuthTokens.AccessTokenSecret; }
            set { this.OAuthTokens.AccessTokenSecret = value; }
        }

        public Decimal UserId { get; set; }
        public String ScreenName { get; set; }
        public ServiceAccount Pixiv { get; set; }
        public ServiceAccount Tumblr { get; set; }
        public ServiceAccount ReadItLater { get; set; }

        [XmlIgnore]
        public OAuthTokens OAuthTokens { get; private set; }

        /// <summary>
        /// ステータスIDごとに1つのラッパー（ワーカースレッドから読まれるためスレッドセーフ）
        /// </summary>
        [XmlIgnore]
        public IDictionary<Decimal, TwitterStatusWrapper> Caches { get; private set; }

        [XmlIgnore]
        public RateLimiting RateLimiting { get; private set; }

        /// <summary>
        /// Starts with an empty handler, so it can be raised without a null check even when nobody
        /// has subscribed.
        /// </summary>
        public event EventHandler RateLimitingUpdated = (sender, e) => { };

        /// <summary>
        /// XmlSerializer uses this constructor, and OAuthTokens must exist before the AccessToken
        /// setters write into it.
        /// </summary>
        public Account()
        {
            this.OAuthTokens = new OAuthTokens();
            this.Caches = new ConcurrentDictionary<Decimal, TwitterStatusWrapper>();
        }

        public Account(String accessToken, String accessTokenSecret, Decimal userId, String screenName)
            : this()
        {
            this.AccessToken = accessToken;
            this.AccessTokenSecret = accessTokenSecret;
            this.UserId = userId;
            this.ScreenName = screenName;
        }

        /// <summary>
        /// Returns the one wrapper for status.Id: the cached one, refreshed from status when update
        /// is true, or a new one stored under that id. Two calls for id 5 return the same object,
        /// and only the first constructs it.
        /// </summary>
        public TwitterStatusWrapper GetTwitterStatusWrapper(TwitterStatus status, Boolean update)
        {
            lock (this.cachesLock)
            {
                TwitterStatusWrapper wrapper;
                if (this.Caches.TryGetValue(status.Id, out wrapper))
                {
                    if (update)
                        wrapper.Update(status);
                    return wrapper;
                }

                wrapper = new TwitterStatusWrapper(status, this);
                this.Caches[status.Id] = wrapper;
                return wrapper;
            }
        }

        public void UpdateRateLimiting(RateLimiting rateLimiting)
        {
            // A null value keeps the previous limit and raises no event.
            if (rateLimiting == null)
                return;

            this.RateLimiting = rateLimiting;
            // Handlers run on the calling thread, which may be a worker.
            this.RateLimitingUpdated(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// pixiv、Tumblr、Read It Laterなど外部サービスのIDとパスワード
    /// </summary>
    public class ServiceAccount
    {
        public String UserId { get; set; }
        public String Password { get; set; }
    }
}
