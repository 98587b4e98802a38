// Stand-in for the Twitterizer library, working on a local XML store (see Store.cs):
// the calls. Every answer is worked out from the store and the caller's access token.
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Twitterizer
{
    public partial class TwitterStatus
    {
        public static TwitterResponse<TwitterStatus> Update(OAuthTokens tokens, string text)
        {
            return Update(tokens, text, null);
        }

        public static TwitterResponse<TwitterStatus> Update(OAuthTokens tokens, string text, StatusUpdateOptions options)
        {
            return Store.Call(tokens, true, store =>
            {
                if (string.IsNullOrEmpty(text) || text.Length > 140)
                {
                    throw new StoreException(RequestResult.BadRequest, "Status text is empty or over 140 characters.");
                }
                XElement replyTo = null;
                if (options != null && options.InReplyToStatusId > 0)
                {
                    // As the service did: the reply link is kept only when the text names the author.
                    replyTo = store.Status(options.InReplyToStatusId);
                    if (replyTo != null && !Store.Mentions(text, store.ScreenNameOf(Store.Id(replyTo, "user"))))
                    {
                        replyTo = null;
                    }
                }
                return store.MakeStatus(store.AddStatus(text, replyTo, null));
            });
        }

        public static TwitterResponse<TwitterStatus> Show(OAuthTokens tokens, decimal id)
        {
            return Store.Call(tokens, false, store => store.MakeStatus(store.StatusFound(id)));
        }
    }

    public partial class TwitterUser
    {
        public static TwitterResponse<TwitterUser> Show(OAuthTokens tokens, string screenName)
        {
            return Store.Call(tokens, false, store => store.MakeUser(store.UserNamed(screenName), true));
        }
    }

    public partial class TwitterDirectMessage
    {
        public TwitterResponse<TwitterDirectMessage> Delete(OAuthTokens tokens, OptionalProperties options)
        {
            return Store.Call(tokens, true, store =>
            {
                var message = store.Root.Elements("dm").FirstOrDefault(d => Store.Id(d) == Id
                    && (Store.Id(d, "sender") == store.MyId || Store.Id(d, "recipient") == store.MyId));
                if (message == null)
                {
                    throw Store.NotFound("No direct message with that ID found.");
                }
                message.Remove();
                return this;
            });
        }
    }

    public static class TwitterTimeline
    {
        /// <summary>Others' statuses (not retweets) that mention the caller.</summary>
        public static TwitterResponse<TwitterStatusCollection> Mentions(OAuthTokens tokens, TimelineOptions options)
        {
            options = options ?? new TimelineOptions();
            return Store.Call(tokens, false, store =>
            {
                var name = (string)store.Me.Attribute("screen_name");
                return store.MakeStatuses(Store.Page(store.Statuses().Where(s => Store.Id(s, "user") != store.MyId
                    && !Store.IsRetweet(s) && Store.Mentions(s.Value, name)), options.SinceStatusId, 0, options.Count));
            });
        }

        /// <summary>The caller's retweets.</summary>
        public static TwitterResponse<TwitterStatusCollection> RetweetedByMe(OAuthTokens tokens, TimelineOptions options)
        {
            options = options ?? new TimelineOptions();
            return Store.Call(tokens, false, store => store.MakeStatuses(Store.Page(
                store.Statuses().Where(s => Store.Id(s, "user") == store.MyId && Store.IsRetweet(s)), options.SinceStatusId, 0, options.Count)));
        }

        /// <summary>The caller's statuses that others retweeted.</summary>
        public static TwitterResponse<TwitterStatusCollection> RetweetsOfMe(OAuthTokens tokens, RetweetsOfMeOptions options)
        {
            options = options ?? new RetweetsOfMeOptions();
            return Store.Call(tokens, false, store =>
            {
                var retweeted = store.Root.Elements("status").Where(r => Store.Id(r, "user") != store.MyId)
                    .Select(r => Store.OptionalId(r, "retweet_of")).Where(id => id != null).ToList();
                return store.MakeStatuses(Store.Page(store.Statuses().Where(s => Store.Id(s, "user") == store.MyId
                    && retweeted.Contains(Store.Id(s))), options.SinceStatusId, 0, options.Count));
            });
        }

        public static TwitterResponse<TwitterStatusCollection> UserTimeline(OAuthTokens tokens, UserTimelineOptions options)
        {
            options = options ?? new UserTimelineOptions();
            return Store.Call(tokens, false, store =>
            {
                var userId = Store.Id(store.UserNamed(options.ScreenName));
                return store.MakeStatuses(Store.Page(store.Statuses().Where(s => Store.Id(s, "user") == userId
                    && (options.IncludeRetweets || !Store.IsRetweet(s))), options.SinceStatusId, options.MaxStatusId, options.Count));
            });
        }
    }

    public static class TwitterFriendship
    {
        private const int PageSize = 20;

        /// <summary>A page of 20 followers, the newest follower (last follow element) first.</summary>
        public static TwitterResponse<TwitterUserCollection> Followers(OAuthTokens tokens, FollowersOptions options)
        {
            options = options ?? new FollowersOptions();
            return Store.Call(tokens, false, store =>
            {
                var userId = Store.Id(store.UserNamed(options.ScreenName));
                var followers = store.Root.Elements("follow").Where(f => Store.Id(f, "user") == userId)
                    .Select(f => store.User(Store.Id(f, "follower"))).Where(u => u != null).Reverse().ToList();
                // Cursor -1 is the first page, 0 the end, any other value the index of a page start.
                var start = options.Cursor < 0 ? 0 : options.Cursor == 0 ? followers.Count : (int)options.Cursor;
                // NextCursor here is a plain index, start + 20, or 0 when no page follows. The
                // Twitter service returns opaque cursor values instead, so a cursor passed back in
                // must come from this stub.
                var page = new TwitterUserCollection { NextCursor = start + PageSize < followers.Count ? start + PageSize : 0 };
                foreach (var follower in followers.Skip(start).Take(PageSize))
                {
                    page.Add(store.MakeUser(follower, true));
                }
                return page;
            });
        }
    }

    public static class TwitterSearch
    {
        /// <summary>
        /// Statuses holding every word of the query (case-insensitive), none of its "-word"s, and, with
        /// "-include:retweets", no retweet; newest first. Needs no token.
        /// </summary>
        public static TwitterResponse<TwitterSearchResultCollection> Search(string query, SearchOptions options)
        {
            options = options ?? new SearchOptions();
            return Store.Call<TwitterResponse<TwitterSearchResultCollection>, TwitterSearchResultCollection>(null, false, store =>
            {
                var words = (query ?? "").Split(new[] { ' ', '\u3000' }, StringSplitOptions.RemoveEmptyEntries);
                var withRetweets = !words.Contains("-include:retweets", StringComparer.OrdinalIgnoreCase);
                var include = words.Where(w => !w.StartsWith("-")).ToList();
                var exclude = words.Where(w => w.StartsWith("-") && w.Length > 1 && !w.Contains(":")).Select(w => w.Substring(1)).ToList();
                if (include.Count == 0)
                {
                    throw new StoreException(RequestResult.BadRequest, "The query is empty.");
                }
                Func<string, string, bool> has = (text, word) => text.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
                var found = store.Statuses().Where(s => Store.Id(s) > options.SinceId
                    && (withRetweets || !(Store.IsRetweet(s) || s.Value.Contains("RT @")))
                    && include.All(w => has(s.Value, w)) && !exclude.Any(w => has(s.Value, w))
                    && (options.Language != "ja" || Store.IsJapanese(s.Value)));
                var result = new TwitterSearchResultCollection();
                foreach (var status in found.Take(options.NumberPerPage > 0 ? options.NumberPerPage : 15))
                {
                    result.Add(store.MakeSearchResult(status));
                }
                return result;
            }, anonymous: true);
        }
    }

    public static class TwitterFavorite
    {
        /// <summary>The user's favourites, the latest favourite first.</summary>
        public static TwitterResponse<TwitterStatusCollection> List(OAuthTokens tokens, ListFavoritesOptions options)
        {
            options = options ?? new ListFavoritesOptions();
            return Store.Call(tokens, false, store =>
            {
                decimal number;
                var name = options.UserNameOrId;
                var user = name != null && store.User(name) == null && decimal.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out number)
                    ? store.User(number) : store.UserNamed(name);
                if (user == null)
                {
                    throw Store.NotFound("User not found: " + name);
                }
                var statuses = store.Root.Elements("favorite").Where(f => Store.Id(f, "user") == Store.Id(user)).Reverse()
                    .Select(f => store.Status(Store.Id(f, "status"))).Where(s => s != null);
                return store.MakeStatuses(statuses.Take(options.Count > 0 ? options.Count : 20));
            });
        }
    }

    public static class TwitterList
    {
        /// <summary>The statuses of a list's members, newest first.</summary>
        public static TwitterResponse<TwitterStatusCollection> GetStatuses(OAuthTokens tokens, string ownerScreenName, string listSlug, ListStatusesOptions options)
        {
            options = options ?? new ListStatusesOptions();
            return Store.Call(tokens, false, store =>
            {
                var ownerId = Store.Id(store.UserNamed(ownerScreenName));
                var list = store.Root.Elements("list").FirstOrDefault(l => Store.Id(l, "owner") == ownerId
                    && string.Equals((string)l.Attribute("slug"), listSlug, StringComparison.OrdinalIgnoreCase));
                if (list == null)
                {
                    throw Store.NotFound("The specified list could not be found.");
                }
                var members = ((string)list.Attribute("members") ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(m => decimal.Parse(m, CultureInfo.InvariantCulture)).ToList();
                return store.MakeStatuses(Store.Page(store.Statuses().Where(s => members.Contains(Store.Id(s, "user"))), 0, 0, options.Count));
            });
        }
    }

    public static class TwitterStatusAsync
    {
        /// <summary>Deletes one of the caller's statuses (a retweet too), with the retweets of it.</summary>
        public static IAsyncResult Delete(OAuthTokens tokens, decimal id, OptionalProperties options, TimeSpan timeout, Action<TwitterAsyncResponse<TwitterStatus>> callback)
        {
            // Ignores timeout and options, which Twitterizer's asynchronous calls use for the
            // request. The same holds for every asynchronous call in this file.
            return Store.Async<TwitterAsyncResponse<TwitterStatus>, TwitterStatus>(tokens, callback, store =>
            {
                var status = store.StatusFound(id);
                if (Store.Id(status, "user") != store.MyId)
                {
                    throw new StoreException(RequestResult.Unauthorized, "You may not delete another user's status.");
                }
                var deleted = store.MakeStatus(status);
                store.Root.Elements("status").Where(r => Store.OptionalId(r, "retweet_of") == id).Remove();
                status.Remove();
                return deleted;
            });
        }

        /// <summary>Retweets a status (the original of a retweet); answers the new retweet.</summary>
        public static IAsyncResult Retweet(OAuthTokens tokens, decimal id, OptionalProperties options, TimeSpan timeout, Action<TwitterAsyncResponse<TwitterStatus>> callback)
        {
            return Store.Async<TwitterAsyncResponse<TwitterStatus>, TwitterStatus>(tokens, callback, store =>
            {
                var status = store.StatusFound(id);
                var original = Store.IsRetweet(status) ? store.StatusFound(Store.OptionalId(status, "retweet_of").Value) : status;
                var originalId = Store.Id(original);
                if (Store.Id(original, "user") == store.MyId || store.Root.Elements("status").Any(r =>
                    Store.Id(r, "user") == store.MyId && Store.OptionalId(r, "retweet_of") == originalId))
                {
                    throw new StoreException(RequestResult.Unknown, "sharing is not permissable for this status (Share validations failed)");
                }
                var text = "RT @" + store.ScreenNameOf(Store.Id(original, "user")) + ": " + original.Value;
                return store.MakeStatus(store.AddStatus(text, null, original));
            });
        }
    }

    public static class TwitterFavoriteAsync
    {
        public static IAsyncResult Create(OAuthTokens tokens, decimal id, OptionalProperties options, TimeSpan timeout, Action<TwitterAsyncResponse<TwitterStatus>> callback)
        {
            return Store.Async<TwitterAsyncResponse<TwitterStatus>, TwitterStatus>(tokens, callback, store =>
            {
                var status = store.StatusFound(id);
                if (store.Favorite(store.MyId, id) != null)
                {
                    throw new StoreException(RequestResult.Unknown, "You have already favorited this status.");
                }
                store.Insert(new XElement("favorite", new XAttribute("user", store.MyId), new XAttribute("status", id)));
                return store.MakeStatus(status);
            });
        }

        public static IAsyncResult Delete(OAuthTokens tokens, decimal id, OptionalProperties options, TimeSpan timeout, Action<TwitterAsyncResponse<TwitterStatus>> callback)
        {
            return Store.Async<TwitterAsyncResponse<TwitterStatus>, TwitterStatus>(tokens, callback, store =>
            {
                var status = store.StatusFound(id);
                var favorite = store.Favorite(store.MyId, id);
                if (favorite == null)
                {
                    throw Store.NotFound("You have not favorited this status.");
                }
                favorite.Remove();
                return store.MakeStatus(status);
            });
        }
    }

    public static class TwitterBlockAsync
    {
        /// <summary>Records a block element; answers the blocked user.</summary>
        public static IAsyncResult Create(OAuthTokens tokens, string screenName, OptionalProperties options, TimeSpan timeout, Action<TwitterResponse<TwitterUser>> callback)
        {
            return Store.Async<TwitterResponse<TwitterUser>, TwitterUser>(tokens, callback,
                store => store.MakeUser(store.Record("block", screenName), false));
        }
    }

    public static class TwitterSpamAsync
    {
        /// <summary>Records a spam element and, as the service did, a block; answers the user.</summary>
        public static IAsyncResult ReportUser(OAuthTokens tokens, string screenName, OptionalProperties options, TimeSpan timeout, Action<TwitterResponse<TwitterUser>> callback)
        {
            return Store.Async<TwitterResponse<TwitterUser>, TwitterUser>(tokens, callback, store =>
            {
                store.Record("block", screenName);
                return store.MakeUser(store.Record("spam", screenName), false);
            });
        }
    }
}
