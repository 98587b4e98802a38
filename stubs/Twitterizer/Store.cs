// Stand-in for the Twitterizer library, working on a local XML store instead of Twitter.
// The store is the file named by the environment variable TWITTERIZER_STORE. It is read on every
// call and written back after every change, under one lock. Its format:
//   <twitter source="anchor given to new posts (optional)">
//     <user id screen_name name location description profile_image background_image created token secret/>
//     <status id user created source reply_to reply_to_user retweet_of>text</status>
//     <follow follower user/>          (follower follows user)
//     <favorite user status/>
//     <list owner slug members="id id ..."/>
//     <block user target/>  <spam user target/>   (written by TwitterBlockAsync / TwitterSpamAsync)
//     <dm id sender recipient created>text</dm>
//   </twitter>
// Ids are decimal numbers; dates are ISO 8601 in UTC (2012-03-01T09:00:00Z).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Twitterizer.Entities;

namespace Twitterizer
{
    internal class StoreException : Exception
    {
        public StoreException(RequestResult result, string message) : base(message) { Result = result; }

        public RequestResult Result { get; private set; }
    }

    internal class Store
    {
        internal const string DefaultSource = "<a href=\"http://example.invalid/twixplorer\" rel=\"nofollow\">Twixplorer</a>";
        private const int RateLimit = 350;
        private static readonly object gate = new object();
        private static readonly Dictionary<string, RateLimiting> limits = new Dictionary<string, RateLimiting>();
        private static readonly Regex urlPattern = new Regex(@"https?://[-A-Za-z0-9+&@#/%?=~_|!:,.;()]*[-A-Za-z0-9+&@#/%=~_|]");
        private static readonly Regex mentionPattern = new Regex(@"(?<![A-Za-z0-9_!@#$%&*])[@＠](?<name>[A-Za-z0-9_]{1,15})(?![A-Za-z0-9_@])");
        private static readonly Regex hashTagPattern = new Regex(@"(?<![\w&])[#＃](?<tag>\w*[^\W\d]\w*)");
        private static readonly Regex japanesePattern = new Regex(@"[\u3040-\u30ff\u3400-\u4dbf\u4e00-\u9fff\uff66-\uff9f]");

        internal XElement Root { get; private set; }

        /// <summary>The caller's user element; null for a call without tokens.</summary>
        internal XElement Me { get; private set; }

        internal decimal MyId { get { return Id(Me); } }

        internal static TwitterResponse<T> Call<T>(OAuthTokens tokens, bool change, Func<Store, T> body)
        {
            return Call<TwitterResponse<T>, T>(tokens, change, body);
        }

        /// <summary>
        /// Reads the store, checks the tokens (unless anonymous), runs body and writes the store back
        /// when change is set. A StoreException thrown by body becomes an error response.
        /// </summary>
        internal static R Call<R, T>(OAuthTokens tokens, bool change, Func<Store, T> body, bool anonymous = false, bool counted = true)
            where R : TwitterResponse<T>, new()
        {
            var response = new R();
            try
            {
                lock (gate)
                {
                    if (counted)
                    {
                        // The limit here is counted locally for each access token, with the empty
                        // key shared by anonymous and tokenless calls. Twitterizer instead reports
                        // the limit that Twitter sends with each reply.
                        response.RateLimiting = Count(anonymous || tokens == null ? "" : tokens.AccessToken ?? "");
                    }
                    var path = Environment.GetEnvironmentVariable("TWITTERIZER_STORE");
                    if (string.IsNullOrEmpty(path))
                    {
                        throw new StoreException(RequestResult.Unknown, "TWITTERIZER_STORE is not set.");
                    }
                    var store = new Store { Root = Load(path) };
                    if (!anonymous)
                    {
                        // The tokens are checked only by comparing the two strings with a user's
                        // token and secret attributes. Twitterizer signs its requests with OAuth
                        // and leaves the check to Twitter, which answers Unauthorized. Here an
                        // unknown or missing token gives Unauthorized before body runs.
                        store.Me = tokens == null || tokens.AccessToken == null ? null : store.Root.Elements("user").FirstOrDefault(u =>
                            (string)u.Attribute("token") == tokens.AccessToken && (string)u.Attribute("secret") == tokens.AccessTokenSecret);
                        if (store.Me == null)
                        {
                            throw new StoreException(RequestResult.Unauthorized, "Invalid / expired Token");
                        }
                    }
                    response.ResponseObject = body(store);
                    if (change)
                    {
                        Save(path, store.Root.Document);
                    }
                }
                response.Result = RequestResult.Success;
            }
            catch (StoreException e)
            {
                response.Result = e.Result;
                response.ErrorMessage = e.Message;
            }
            catch (Exception e) when (e is IOException || e is XmlException || e is UnauthorizedAccessException)
            {
                // File and XML failures become Unknown carrying the exception's message. Other
                // exceptions, such as those from decimal.Parse on a malformed id, are not caught
                // here and leave Call as exceptions rather than as an error response.
                response.Result = RequestResult.Unknown;
                response.ErrorMessage = e.Message;
            }
            return response;
        }

        /// <summary>Runs a changing call on another thread and hands its response to callback.</summary>
        internal static IAsyncResult Async<R, T>(OAuthTokens tokens, Action<R> callback, Func<Store, T> body)
            where R : TwitterResponse<T>, new()
        {
            return Task.Run(() =>
            {
                var response = Call<R, T>(tokens, true, body);
                var asyncResponse = response as TwitterAsyncResponse<T>;
                if (asyncResponse != null)
                {
                    asyncResponse.Content = response.ErrorMessage ?? "";
                }
                if (callback != null)
                {
                    callback(response);
                }
            });
        }

        private static XElement Load(string path)
        {
            // Another process may be writing the file: try again for a moment.
            for (int i = 0; ; i++)
            {
                try
                {
                    return XDocument.Load(path).Root;
                }
                catch (Exception e) when ((e is IOException || e is XmlException) && i < 20 && File.Exists(path))
                {
                    Thread.Sleep(50);
                }
            }
        }

        private static void Save(string path, XDocument document)
        {
            var temp = path + ".tmp";
            document.Save(temp);
            if (File.Exists(path))
            {
                File.Replace(temp, path, null);
            }
            else
            {
                File.Move(temp, path);
            }
        }

        /// <summary>
        /// Each token gets 350 calls per window, and a window starts an hour before its ResetDate.
        /// Nothing ever refuses a call: once Remaining reaches 0 it stays there, and later calls
        /// still run. Twitter would reject calls past its limit. For example, a fresh token's first
        /// call returns Remaining 349, and its 351st call returns 0 and still runs.
        /// </summary>
        private static RateLimiting Count(string token)
        {
            RateLimiting limit;
            if (!limits.TryGetValue(token, out limit) || limit.ResetDate <= DateTime.Now)
            {
                limits[token] = limit = new RateLimiting { Total = RateLimit, Remaining = RateLimit, ResetDate = DateTime.Now.AddHours(1) };
            }
            if (limit.Remaining > 0)
            {
                limit.Remaining--;
            }
            return new RateLimiting { Total = limit.Total, Remaining = limit.Remaining, ResetDate = limit.ResetDate };
        }

        internal static StoreException NotFound(string message)
        {
            return new StoreException(RequestResult.FileNotFound, message);
        }

        internal static decimal Id(XElement element, string name = "id")
        {
            return decimal.Parse((string)element.Attribute(name), CultureInfo.InvariantCulture);
        }

        internal static decimal? OptionalId(XElement element, string name)
        {
            var value = (string)element.Attribute(name);
            return string.IsNullOrEmpty(value) ? (decimal?)null : decimal.Parse(value, CultureInfo.InvariantCulture);
        }

        private static DateTime? Date(XElement element)
        {
            var value = (string)element.Attribute("created");
            return string.IsNullOrEmpty(value) ? (DateTime?)null : DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
        }

        internal static bool IsRetweet(XElement status)
        {
            return OptionalId(status, "retweet_of") != null;
        }

        internal static bool IsJapanese(string text)
        {
            return japanesePattern.IsMatch(text);
        }

        internal XElement User(decimal id)
        {
            return Root.Elements("user").FirstOrDefault(u => Id(u) == id);
        }

        internal XElement User(string screenName)
        {
            return Root.Elements("user").FirstOrDefault(u => string.Equals((string)u.Attribute("screen_name"), screenName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The user of that screen name (null: the caller), or a FileNotFound error.</summary>
        internal XElement UserNamed(string screenName)
        {
            var user = screenName == null ? Me : User(screenName);
            if (user == null)
            {
                throw NotFound("User not found: " + screenName);
            }
            return user;
        }

        internal XElement Status(decimal id)
        {
            return Root.Elements("status").FirstOrDefault(s => Id(s) == id);
        }

        internal XElement StatusFound(decimal id)
        {
            var status = Status(id);
            if (status == null)
            {
                throw NotFound("No status found with that ID.");
            }
            return status;
        }

        internal string ScreenNameOf(decimal userId)
        {
            var user = User(userId);
            return user == null ? null : (string)user.Attribute("screen_name");
        }

        /// <summary>All statuses, newest first.</summary>
        internal IEnumerable<XElement> Statuses()
        {
            return Root.Elements("status").OrderByDescending(s => Id(s));
        }

        internal static IEnumerable<XElement> Page(IEnumerable<XElement> newestFirst, decimal sinceId, decimal maxId, int count)
        {
            return newestFirst.Where(s => Id(s) > sinceId && (maxId <= 0 || Id(s) <= maxId)).Take(count > 0 ? count : 20);
        }

        internal XElement Favorite(decimal userId, decimal statusId)
        {
            return Root.Elements("favorite").FirstOrDefault(f => Id(f, "user") == userId && Id(f, "status") == statusId);
        }

        /// <summary>Adds an element after the last one of its name, or at the end.</summary>
        internal XElement Insert(XElement element)
        {
            var last = Root.Elements(element.Name).LastOrDefault();
            if (last != null)
            {
                last.AddAfterSelf(element);
            }
            else
            {
                Root.Add(element);
            }
            return element;
        }

        /// <summary>Adds a status of the caller with a new id (the largest id + 1).</summary>
        internal XElement AddStatus(string text, XElement replyTo, XElement retweetOf)
        {
            var id = Root.Elements("status").Select(s => Id(s)).DefaultIfEmpty(0).Max() + 1;
            var status = new XElement("status",
                new XAttribute("id", id),
                new XAttribute("user", MyId),
                new XAttribute("created", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)),
                new XAttribute("source", (string)Root.Attribute("source") ?? DefaultSource),
                text);
            if (replyTo != null)
            {
                status.Add(new XAttribute("reply_to", Id(replyTo)), new XAttribute("reply_to_user", Id(replyTo, "user")));
            }
            if (retweetOf != null)
            {
                status.Add(new XAttribute("retweet_of", Id(retweetOf)));
            }
            return Insert(status);
        }

        /// <summary>Records a block or spam report of the caller against that user.</summary>
        internal XElement Record(string kind, string screenName)
        {
            var target = UserNamed(screenName);
            if (!Root.Elements(kind).Any(e => Id(e, "user") == MyId && Id(e, "target") == Id(target)))
            {
                Insert(new XElement(kind, new XAttribute("user", MyId), new XAttribute("target", Id(target))));
            }
            return target;
        }

        internal TwitterUser MakeUser(XElement user, bool withStatus)
        {
            var id = Id(user);
            var statuses = Statuses().Where(s => Id(s, "user") == id).ToList();
            return new TwitterUser
            {
                Id = id,
                ScreenName = (string)user.Attribute("screen_name"),
                Name = (string)user.Attribute("name"),
                Location = (string)user.Attribute("location"),
                Description = (string)user.Attribute("description"),
                ProfileImageLocation = (string)user.Attribute("profile_image"),
                ProfileBackgroundImageLocation = (string)user.Attribute("background_image"),
                CreatedDate = Date(user),
                NumberOfFollowers = Root.Elements("follow").Count(f => Id(f, "user") == id),
                NumberOfFriends = Root.Elements("follow").Count(f => Id(f, "follower") == id),
                NumberOfStatuses = statuses.Count,
                Status = withStatus && statuses.Count > 0 ? MakeStatus(statuses[0], false) : null,
            };
        }

        internal TwitterStatus MakeStatus(XElement status, bool withUser = true)
        {
            var id = Id(status);
            var replyToUser = OptionalId(status, "reply_to_user");
            var result = new TwitterStatus
            {
                Id = id,
                Text = status.Value,
                Source = (string)status.Attribute("source") ?? "web",
                CreatedDate = Date(status) ?? DateTime.MinValue,
                InReplyToStatusId = OptionalId(status, "reply_to"),
                InReplyToUserId = replyToUser,
                InReplyToScreenName = replyToUser == null ? null : ScreenNameOf(replyToUser.Value),
                IsFavorited = Me == null ? (bool?)null : Favorite(MyId, id) != null,
                Entities = Entities(status.Value),
            };
            var user = withUser ? User(Id(status, "user")) : null;
            if (user != null)
            {
                result.User = MakeUser(user, false);
            }
            var retweetOf = OptionalId(status, "retweet_of");
            var original = retweetOf == null ? null : Status(retweetOf.Value);
            if (original != null)
            {
                result.RetweetedStatus = MakeStatus(original);
            }
            return result;
        }

        internal TwitterStatusCollection MakeStatuses(IEnumerable<XElement> statuses)
        {
            var collection = new TwitterStatusCollection();
            foreach (var status in statuses)
            {
                collection.Add(MakeStatus(status));
            }
            return collection;
        }

        /// <summary>A search result; text and source HTML-escaped as the search service sent them.</summary>
        internal TwitterSearchResult MakeSearchResult(XElement status)
        {
            var userId = Id(status, "user");
            var user = User(userId);
            var toUserId = OptionalId(status, "reply_to_user");
            return new TwitterSearchResult
            {
                Id = Id(status),
                Text = status.Value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;"),
                Source = WebUtility.HtmlEncode((string)status.Attribute("source") ?? "web"),
                CreatedDate = Date(status) ?? DateTime.MinValue,
                FromUserId = userId,
                FromUserScreenName = user == null ? null : (string)user.Attribute("screen_name"),
                ProfileImageLocation = user == null ? null : (string)user.Attribute("profile_image"),
                ToUserId = toUserId,
                ToUserScreenName = toUserId == null ? null : ScreenNameOf(toUserId.Value),
            };
        }

        /// <summary>The links, mentions and hashtags of a text, in text order.</summary>
        internal static TwitterEntityCollection Entities(string text)
        {
            var urls = urlPattern.Matches(text).Cast<Match>().ToList();
            Func<Match, bool> outsideUrls = m => !urls.Any(u => m.Index < u.Index + u.Length && u.Index < m.Index + m.Length);
            var found = urls.Select(m => new { m.Index, Entity = (TwitterEntity)new TwitterUrlEntity { Url = m.Value } })
                .Concat(mentionPattern.Matches(text).Cast<Match>().Where(outsideUrls)
                    .Select(m => new { m.Index, Entity = (TwitterEntity)new TwitterMentionEntity { ScreenName = m.Groups["name"].Value } }))
                .Concat(hashTagPattern.Matches(text).Cast<Match>().Where(outsideUrls)
                    .Select(m => new { m.Index, Entity = (TwitterEntity)new TwitterHashTagEntity { Text = m.Groups["tag"].Value } }));
            var entities = new TwitterEntityCollection();
            foreach (var item in found.OrderBy(item => item.Index))
            {
                entities.Add(item.Entity);
            }
            return entities;
        }

        internal static bool Mentions(string text, string screenName)
        {
            return Entities(text).OfType<TwitterMentionEntity>().Any(m => string.Equals(m.ScreenName, screenName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
