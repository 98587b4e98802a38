/*
 * Carries the tweets of a StatusReceived event in a list of its own, filled from one tweet, from a
 * copied list, or left empty.
 */
using System;
using System.Collections.Generic;

namespace Twixplorer
{
    /// <summary>
    /// <see cref="Timeline.StatusReceived"/>イベントの引数（同じオブジェクトが使い回されるため、ハンドラはすぐにコピーすること）
    /// </summary>
    public class TweetWrapperEventArgs : EventArgs
    {
        public IList<TweetWrapper> Tweets { get; private set; }

        public TweetWrapperEventArgs()
        {
            this.Tweets = new List<TweetWrapper>();
        }

        public TweetWrapperEventArgs(TweetWrapper tweet)
            : this()
        {
            this.Tweets.Add(tweet);
        }

        public TweetWrapperEventArgs(IList<TweetWrapper> tweets)
        {
            // This copies the list, so later changes to the caller's list don't reach handlers. A
            // null list throws.
            this.Tweets = new List<TweetWrapper>(tweets);
        }
    }
}
