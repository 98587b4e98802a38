// Stand-in for the Twitterizer library, working on a local XML store (see Store.cs):
// a "stream" that polls the store for new statuses of the followed users.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Twitterizer.Streaming
{
    public enum StopReasons
    {
        Ok,
        NoConnection,
        ConnectionClosed,
        RateExceeded,
        HttpError,
        Stall,
        StallWarning,
        SockException,
        StreamExpired,
        TwitterDown,
        FriendListUnavailable,
        Exception,
    }

    public class TwitterStreamDeletedEvent { }

    public class TwitterStreamEvent { }

    public class TwitterStream
    {
        private readonly OAuthTokens tokens;
        private readonly UserStreamOptions options;
        /// <summary>The current run; null when stopped. A run's thread ends once it is no longer current.</summary>
        private volatile object current;

        public TwitterStream(OAuthTokens tokens, string userAgent, UserStreamOptions options)
        {
            this.tokens = tokens;
            this.options = options ?? new UserStreamOptions();
        }

        /// <summary>
        /// Starts polling the store (every second) on a background thread. Statuses of the followed
        /// ids added after the start are passed to statusCreatedCallback. A refused token stops the
        /// stream with HttpError. Does nothing while already started.
        /// </summary>
        public void StartPublicStream(Action<StopReasons> streamStoppedCallback, Action<TwitterStatus> statusCreatedCallback,
            Action<TwitterStreamDeletedEvent> statusDeletedCallback, Action<TwitterStreamEvent> eventCallback, Action<string> rawJsonCallback)
        {
            lock (this)
            {
                if (current != null)
                {
                    return;
                }
                var run = current = new object();
                new Thread(() => Poll(run, streamStoppedCallback, statusCreatedCallback)) { IsBackground = true, Name = "TwitterStream" }.Start();
            }
        }

        /// <summary>Stops polling; no callback is called.</summary>
        public void EndStream()
        {
            current = null;
        }

        private void Poll(object run, Action<StopReasons> stopped, Action<TwitterStatus> created)
        {
            var follow = options.Follow.Select(id => decimal.Parse(id, CultureInfo.InvariantCulture)).ToList();
            HashSet<decimal> seen = null;
            while (current == run)
            {
                var response = Store.Call<TwitterResponse<List<TwitterStatus>>, List<TwitterStatus>>(tokens, false, store =>
                {
                    var all = store.Root.Elements("status").ToList();
                    var added = all.Where(s => seen != null && !seen.Contains(Store.Id(s))).OrderBy(s => Store.Id(s)).ToList();
                    seen = new HashSet<decimal>(all.Select(s => Store.Id(s)));
                    return added.Where(s => follow.Contains(Store.Id(s, "user"))).Select(s => store.MakeStatus(s)).ToList();
                }, counted: false);
                if (response.Result == RequestResult.Unauthorized)
                {
                    current = null;
                    if (stopped != null)
                    {
                        stopped(StopReasons.HttpError);
                    }
                    return;
                }
                if (response.ResponseObject != null && created != null)
                {
                    foreach (var status in response.ResponseObject)
                    {
                        if (current != run)
                        {
                            return;
                        }
                        created(status);
                    }
                }
                Thread.Sleep(1000);
            }
        }
    }
}
