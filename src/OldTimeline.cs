/*
 * A base for timelines that fetch tweets on demand. Each reload calls GetNewestTweets and hands
 * the sequence to OnStatusReceivedCollection, which raises StatusReceived in time-sliced batches.
 * Virtual flags describe reload and buffering behaviour, with defaults of manual reload on, auto
 * reload off and cache use on. PrepareTimeline is a shared check for Twitter responses.
 */
using System;
using System.Collections.Generic;
using Twitterizer;
using twitter = Twitterizer;

namespace Twixplorer
{
    public abstract class OldTimeline : ManualReloadableTimeline
    {
        public OldTimeline(Account account)
            : base(account)
        {
        }

        protected override void ReloadLogic()
        {
            // The sequence is enumerated inside OnStatusReceivedCollection, so a lazy
            // GetNewestTweets does its fetching there, on the reload thread. Without an override,
            // the NotSupportedException reaches the reload thread's catch and is shown as a
            // balloon.
            OnStatusReceivedCollection(GetNewestTweets());
        }

        /// <summary>
        /// 手動リロードを可能にする
        /// </summary>
        public virtual bool AllowManualReload
        {
            get { return true; }
        }

        /// <summary>
        /// 自動リロードを可能にする
        /// </summary>
        public virtual bool AllowAutoReload
        {
            get { return false; }
        }

        /// <summary>
        /// Defaults to true. Nothing in this class reads it.
        /// </summary>
        public virtual bool AllowAutoRemove
        {
            get { return true; }
        }

        /// <summary>
        /// <see cref="Account.Caches"/>をリストに使用するかを指定します。
        /// 独自メソッドでツイートを取得する場合はfalseに、そうでない場合はtrueを指定してください。
        /// </summary>
        public virtual bool UseBuffer
        {
            get { return true; }
        }

        protected bool PrepareTimeline<T, TValue>(TwitterResponse<T> collection)
            where T : twitter.Core.TwitterCollection<TValue>, twitter.Core.ITwitterObject
            where TValue : class, twitter.Core.ITwitterObject
        {
            // The rate-limit data is recorded before the result check, so failed responses update
            // it too.
            account.UpdateRateLimiting(collection.RateLimiting);
            if (collection.Result != RequestResult.OK)
            {
                // A failure without a message returns false and leaves the decision to the caller.
                // A failure with a message throws instead.
                if (collection.ErrorMessage == null) return false;
                throw new TwitterTimelineException(collection.ErrorMessage);
            }
            return true;
        }

        /// <summary>
        /// 最新のツイートを取得する
        /// </summary>
        /// <returns>最新のツイートオブジェクトのコレクション</returns>
        protected virtual IEnumerable<TweetWrapper> GetNewestTweets()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// 最新のツイートを取得し、<see cref="Timeline.OnStatusReceived(TweetWrapper)"/>で配信します
        /// </summary>
        public virtual void ReceiveNewestTweets()
        {
            // One StatusReceived event is raised per tweet here, unlike ReloadLogic, which
            // batches.
            foreach (var tweet in GetNewestTweets())
            {
                OnStatusReceived(tweet);
            }
        }
    }
}
