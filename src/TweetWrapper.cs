/*
 * Models one timeline entry and the clickable items found in its text, then routes a click on an
 * item to the right viewer. Subclasses supply the abstract data properties; the virtual capability
 * checks and actions default to false or to doing nothing. CreateIncludeItems scans Text for
 * RT-style and plain @mentions, then URIs, then hashtags. Each URI item expands short links on its
 * own worker thread, picks a Service by testing the final address against a chain of patterns, and
 * raises the owner's UpdatedIncludeItems event. TwitterStatusBase adds delete, favorite and
 * retweet through asynchronous Twitterizer calls whose callbacks update the cached state.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Twitterizer;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Twixplorer.Utils;
using System.Collections.ObjectModel;
using System.Xml;
using System.Net;
using System.Linq;
using System.IO;
using System.Threading;
namespace Twixplorer
{
	/// <summary>
	/// Subclasses opt into behaviour by overriding: the base reports no retweet, no filtering and
	/// no full content, and every action check returns false.
	/// </summary>
	public abstract class TweetWrapper
	{
		#region update event
		/// <summary>
		/// Starts as an empty lambda, so OnUpdatedIncludeItems can invoke the delegate without a
		/// null check; the custom add/remove combine subscribers onto it.
		/// </summary>
		private EventHandler onUpdatedIncludeItems = new EventHandler((sender, args) => { });
		public event EventHandler UpdatedIncludeItems
		{
			add { onUpdatedIncludeItems += value; }
			remove { onUpdatedIncludeItems -= value; }
		}
		/// <summary>
		/// Uri items call this from their background unshorten thread once a Service is chosen, so
		/// handlers run synchronously on that worker thread, not on the UI thread.
		/// </summary>
		public void OnUpdatedIncludeItems()
		{
			onUpdatedIncludeItems(this, EventArgs.Empty);
		}
		#endregion

		#region Require properties
		/// <summary>
		/// ツイートID
		/// </summary>
		public abstract decimal Id { get; protected set; }
		/// <summary>
		/// 本文
		/// </summary>
		public abstract string Text { get; protected set; }
		/// <summary>
		/// ユーザー
		/// </summary>
		public abstract TwitterUser User { get; protected set; }
		/// <summary>
		/// ツイート日時
		/// </summary>
		public abstract DateTime CreatedDate { get; protected set; }
		/// <summary>
		/// Twitter Web,Facebookなど
		/// </summary>
		public abstract string Source { get; protected set; }
		/// <summary>
		/// お気に入り状態
		/// </summary>
		public abstract bool? IsFavorited { get; protected set; }
		/// <summary>
		/// 返信先
		/// </summary>
		public abstract decimal? InReplyToStatusId { get; protected set; }
		/// <summary>
		/// Reply target identifiers; IsReply looks only at InReplyToStatusId, so a value here with
		/// a null status id does not count as a reply.
		/// </summary>
		public abstract decimal? InReplyToUserId { get; protected set; }
		public abstract string InReplyToScreenName { get; protected set; }
		/// <summary>
		/// リツイート
		/// </summary>
		public virtual bool IsRetweet { get; protected set; }
		/// <summary>
		/// 返信先（ステータスが入ってなかったら取得）
		/// </summary>
		public virtual TwitterStatusWrapper InReplyToStatus { get; set; }
		/// <summary>
		/// リツイートID
		/// </summary>
		public virtual decimal RetweetedStatusId { get; protected set; }
		/// <summary>
		/// リツイート状態
		/// </summary>
		public virtual bool? IsRetweeted { get; protected set; }
		/// <summary>
		/// 非公式リツイート
		/// </summary>
		public virtual bool IsInformalityRetweet { get { return false; } protected set { } }
		/// <summary>
		/// 非公式リツイートへのリンク
		/// </summary>
		public virtual IncludeItem.User.InformalityRetweet InformalityRetweetTo { get { return null; } protected set { } }
		/// <summary>
		/// 返信
		/// </summary>
		public virtual bool IsReply { get { return InReplyToStatusId != null; } }
		/// <summary>
		/// ミュート
		/// </summary>
		public virtual bool IsFiltered { get; protected set; }
		/// <summary>
		/// フルコンテンツ（リツイートなど）
		/// </summary>
		public virtual bool IsFullContent { get { return false; } }
		/// <summary>
		/// お気に入り数
		/// </summary>
		public virtual int? Favorited { get; set; }
		/// <summary>
		/// ツイートしたか（検索結果などでは無い）
		/// </summary>
		public virtual bool HasId { get { return true; } set { } }
		/// <summary>
		/// 更新時刻（リプライ機能なら対象ツイートの時刻、リツイートなら対象ツイートの時刻）
		/// </summary>
		public virtual DateTime UpdateDate { get { return CreatedDate; } }
		/// <summary>
		/// 更新者（リツイートなら対象ツイートのユーザー）
		/// </summary>
		public virtual TwitterUser UpdateUser { get { return User; } }
		#endregion

		#region Actions
		/// <summary>
		/// 削除可能か
		/// </summary>
		public virtual bool IsDeletable(string screenName)
		{
			// Denied by default; TwitterStatusBase allows deletion of the account's own statuses.
			return false;
		}
		/// <summary>
		/// ツイート削除を行う
		/// </summary>
		public virtual void Delete(Account account)
		{
		}
		/// <summary>
		/// お気に入り登録が可能か
		/// </summary>
		public virtual bool IsFavoritable(string screenName)
		{
			// Denied by default; TwitterStatusBase allows favoriting only statuses written by
			// someone else.
			return false;
		}
		/// <summary>
		/// お気に入り登録をする
		/// </summary>
		public virtual void SetFavorite(Account account, bool value)
		{
		}
		/// <summary>
		/// リツイートが可能か
		/// </summary>
		public virtual bool IsRetweetable(string screenName)
		{
			// Denied by default; TwitterStatusBase uses the same rule as for favorites.
			return false;
		}
		/// <summary>
		/// リツイートをする
		/// </summary>
		public virtual void Retweet(Account account, bool value)
		{
		}
		#endregion

		#region IncludeItem
		/// <summary>
		/// Set from outside; CreateIncludeItems only builds the list. TwitterStatusBase reads this
		/// when IsInformalityRetweet or InformalityRetweetTo is first asked for, so it must be
		/// assigned before then.
		/// </summary>
		public ReadOnlyCollection<IncludeItem> IncludeItems { get; set; }

		protected virtual ReadOnlyCollection<IncludeItem> CreateIncludeItems()
		{
			List<IncludeItem> items = new List<IncludeItem>();

			// Users
			IncludeItem.User.AddToCollection(this, Text, items);

			// Uris
			IncludeItem.Uri.AddToCollection(this, Text, items);

            // Hashtags
            IncludeItem.Hashtag.AddToCollection(this, Text, items);

			return items.AsReadOnly();
		}
		#endregion

		#region IncludeItem class
		/// <summary>
		/// A clickable span of tweet text. Text is what gets displayed and Value is the target;
		/// both start as the matched text, and Uri later rewrites both with the expanded address.
		/// </summary>
		public abstract class IncludeItem
		{
			public string Text { get; protected set; }
			public string Value { get; protected set; }
			public TweetWrapper Parent { get; protected set; }

			/// <summary>
			/// Convenience overload for callers without a list row; ListViewItem stays null in the
			/// context it builds.
			/// </summary>
			public void Action(TimelineForm form, Account account)
			{
				Action(new ActionContext(form, account));
			}
			public abstract void Action(ActionContext context);

			/// <summary>
			/// Carries what an action needs: the form that opens views, the account to act as, and
			/// an optional list row for MessageBalloon calls.
			/// </summary>
			public class ActionContext
			{
				public TimelineForm Form { get; set; }
				public Account Account { get; set; }
				public ListViewItem ListViewItem { get; set; }

				public ActionContext(TimelineForm form, Account account)
				{
					this.Form = form;
					this.Account = account;
				}

				public ActionContext(TimelineForm form, Account account, ListViewItem item)
					: this(form, account)
				{
					this.ListViewItem = item;
				}
			}

			public IncludeItem(TweetWrapper parent, string text)
			{
				this.Parent = parent;
				this.Text = text;
				this.Value = text;
			}

			#region Hashtag
			public class Hashtag : IncludeItem
			{
				/// <summary>
				/// A '#' followed by any run of non-whitespace characters, so trailing punctuation
				/// is kept: "#tag," yields the item "#tag,".
				/// </summary>
				private static readonly Regex Pattern = new Regex(@"(#[^\s]+)", RegexOptions.Compiled | RegexOptions.Singleline);

				public Hashtag(TweetWrapper parent, string hashtag)
					: base(parent, hashtag)
				{
				}

				public override void Action(ActionContext context)
				{
					// The whole match, including the leading '#', is used as the search query.
					TimelineForm.ShowSearchResults(context.Account, Text);
				}

				public static void AddToCollection(TweetWrapper parent, string text, ICollection<IncludeItem> collection)
				{
					foreach (Match match in Pattern.Matches(text))
					{
						collection.Add(new Hashtag(parent, match.Value));
					}
				}
			}
			#endregion

			#region UserItem
			public class User : IncludeItem
			{
				private static readonly Regex Pattern = new Regex(@"(?<text>[RQM]T\s*:?\s*\.?[@＠](?<user>[a-zA-Z0-9_]{1,15})\s*:?\s*(?<comment>.*?))\s*(?=(?<suffix>(?:[RQM]T\s*:?\s*\.?[@＠][a-zA-Z0-9_]{1,15}.*)?$))|(?<text>@(?<user>[a-zA-Z0-9_]{1,15}))", RegexOptions.Compiled | RegexOptions.Singleline);
				public string ScreenName { get; private set; }

				public User(TweetWrapper parent, string text, string screenName)
					: base(parent, text)
				{
					this.ScreenName = screenName;
				}

				public override void Action(ActionContext context)
				{
					TimelineForm.ShowUserTimeline(context.Account, this.ScreenName);
				}

				/// <summary>
				/// Matches do not overlap, so a chain of RT markers gives one item per link.
				/// onlyRetweet drops plain mentions and keeps the RT-style entries.
				/// </summary>
				public static void AddToCollection(TweetWrapper parent, string text, ICollection<IncludeItem> collection, bool onlyRetweet = false)
				{
					foreach (Match match in Pattern.Matches(text))
					{
						// The comment group exists only in the RT alternative and can match empty,
						// so it succeeds for every RT-style match and fails for every plain
						// @mention.
						if (match.Groups["comment"].Success)
							collection.Add(new InformalityRetweet(parent, match.Groups["text"].Value, match.Groups["user"].Value, match.Groups["comment"].Value, match.Groups["suffix"].Value));
						else if(!onlyRetweet)
							collection.Add(new User(parent, match.Groups["text"].Value, match.Groups["user"].Value));
					}
				}

				#region InformalityRetweet用
				/// <summary>
				/// An RT-style reference. Comment is the text after the marker, up to the next
				/// chained marker or the end of the text; Suffix holds the remaining chain.
				/// </summary>
				public class InformalityRetweet : User
				{
					public string Comment { get; private set; }
					public string Suffix
					{
						get;
						private set;
					}

					public InformalityRetweet(TweetWrapper parent, string text, string screenName, string comment, string suffix)
						: base(parent, text, screenName)
					{
						this.Comment = comment;
						this.Suffix = suffix;
					}
				}
				#endregion
			}
			#endregion

			#region URL
			public class Uri : IncludeItem
			{
				/// <summary>
				/// Matches known shortener hosts followed by a path. The negative lookaheads
				/// exclude ow.ly/i/ and p.tl/i/, because those are image pages that the Ow.ly and
				/// Pixiv extractors match directly, so they are not expanded.
				/// </summary>
				private static readonly Regex IsShortenUri = new Regex(@"https?://(t\.co|tinyurl\.com|bit\.ly|htn\.to|j\.mp|shlink\.st|trunc\.it|post\.ly|ow\.ly(?!/i/)|is\.gd|goo\.gl|gdzl\.la|mpr\.hn|moby\.to|p\.tl(?!/i/))/\w+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
				/// <summary>
				/// Stays null until expansion succeeds; Action, NeedFormWindow and
				/// IsUnshortenFailed all branch on it.
				/// </summary>
				Service service;
				/// <summary>
				/// The most recent worker running Initialize; UnShorten replaces it with a new
				/// thread.
				/// </summary>
				Thread loadThread;
				/// <summary>
				/// When the item is collected while a worker is still expanding, the worker is
				/// aborted so it stops touching this object.
				/// </summary>
				~Uri()
				{
					if (loadThread != null && loadThread.IsAlive)
						loadThread.Abort();
				}
				/// <summary>
				/// Reads service directly, so callers must first check that expansion has finished
				/// successfully.
				/// </summary>
				public bool NeedFormWindow { get { return service.NeedFormWindow; } }
				public Service ServiceType { get { return service; } }
				/// <summary>
				/// True after a worker ended on Initialize's failure path, which returns before
				/// service is assigned.
				/// </summary>
				public bool IsUnshortenFailed { get { return service == null && !loadThread.IsAlive; } }

				/// <summary>
				/// The lazy form returns at once while the worker runs; the non-lazy form (Factory)
				/// joins the thread, so service is set, or expansion has failed, when the
				/// constructor returns.
				/// </summary>
				private Uri(TweetWrapper parent, string uri, bool lazy)
					: base(parent, uri)
				{
					loadThread = new Thread(new ThreadStart(Initialize));
					loadThread.Start();

					if (!lazy)
						loadThread.Join();
				}

				public Uri(TweetWrapper parent, string uri)
					: this(parent, uri, true)
				{
				}
				/// <summary>
				/// Retries from the current Value; a failed attempt never changes Value, so the
				/// retry starts again from the original address.
				/// </summary>
				public void UnShorten()
				{
					loadThread = new Thread(new ThreadStart(Initialize));
					loadThread.Start();
				}

				private void Initialize()
				{
					Text = this.Value + "(unshorting)";
					string uri;
					if (!TryUnShortenUri(Value, out uri))
					{
						Text = this.Value + "(fail)";
						return;
					}
					Text = uri;
					Value = uri;
					// Chooses the service from the expanded address, so a short link to a status
					// page still opens as a status.
					service = Service.Factory(uri);
					// The back-link is needed because Service.SubAction and Image.Uri read
					// Parent.Text.
					service.Parent = this;
					if (Parent != null)
						Parent.OnUpdatedIncludeItems();
				}

				/// <summary>
				/// Follows at most three redirect hops by hand with HEAD requests and no automatic
				/// redirect, stopping as soon as the address no longer looks shortened or a
				/// response has no Location header. Example: t.co gives a bit.ly address, bit.ly
				/// gives the final site, and on the third pass the site does not match, so the
				/// result is true. Reaching the hop limit still returns true with the last
				/// Location.
				/// </summary>
				private static bool TryUnShortenUri(string sourceUri, out string uri)
				{
					const int Loop = 3;
					uri = sourceUri;
					for (int i = 0; i < Loop; ++i)
					{
						if (!IsShortenUri.IsMatch(uri))
							return true;
						try
						{
							var request = (HttpWebRequest)HttpWebRequest.Create(uri);
							request.AllowAutoRedirect = false;
							request.Method = "HEAD";
							request.Timeout = 10000;
							// With automatic redirects off, a 3xx reply comes back as a response;
							// error statuses and timeouts after 10 seconds throw WebException,
							// which becomes false below.
							var response = request.GetResponse();
							var headers = response.Headers;
							response.Close();
							if (headers["Location"] == null)
								break;
							uri = headers["Location"];
						}
						catch (WebException)
						{
							return false;
						}
					}
					return true;
				}

				/// <summary>
				/// Three states: still loading shows a wait balloon, finished without a service
				/// retries expansion, and ready hands the click to the chosen Service.
				/// </summary>
				public override void Action(ActionContext context)
				{
					if (service == null)
					{
						if (loadThread.IsAlive)
	                        MessageBalloon.ShowBalloon(context.ListViewItem, "読み込み中", "もうしばらくお待ちください", ToolTipIcon.Warning);
						else
							UnShorten();
					}
					else
					{
						service.SubAction(context);
					}
				}

				/// <summary>
				/// Ignored for non-image services; otherwise the image service fetches its images
				/// first if needed and then saves them all.
				/// </summary>
				public void SaveAllImages(TimelineForm form, Account account)
				{
					if (!(service is Service.Image))
						return;
					((Service.Image)service).SaveAllImages(new ActionContext(form, account));
				}

				/// <summary>
				/// Rebuilds each address by putting "h" in front of the pattern's "ttp" group. Each
				/// new Uri starts its lazy expansion thread immediately.
				/// </summary>
				public static void AddToCollection(TweetWrapper parent, string text, ICollection<IncludeItem> collection)
				{
					foreach (Match match in Constants.UriPattern.Matches(text))
					{
						collection.Add(new Uri(parent, "h" + match.Groups[@"ttp"].Value));
					}
				}

				/// <summary>
				/// Synchronous form: the caller blocks until expansion ends, which can take up to
				/// three HEAD requests of up to 10 seconds each.
				/// </summary>
				public static Uri Factory(TweetWrapper parent, string uri)
				{
					return new Uri(parent, uri, false);
				}

	            /// <summary>
	            /// The fallback service hands the displayed address to the operating system shell,
	            /// which opens http addresses in the default browser. Subclasses override SubAction
	            /// to open an in-app view instead.
	            /// </summary>
	            public class Service
	            {
					private static readonly Regex TwitterUriPattern = new Regex(@"https?://(?:twitter\.com/(#!/)?(?<user>[^/]+)((?<favorites>/favorites)|(?:/status(?:es)?/(?<id>\d+)|(?:/(?<list>\w+))))?|twta\.jp/(?<user>[^/]+)(?:/(?<id>\d+))?)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
					public virtual bool NeedFormWindow { get { return false; } }
					public IncludeItem Parent { get; set; }
					public virtual void SubAction(ActionContext context)
					{
						System.Diagnostics.Process.Start(Parent.Text);
					}
					/// <summary>
					/// The order of the tests decides the result. Twitpic.Pattern, for example,
					/// must come before the image extractors, because TwitpicExtractor would also
					/// match "twitpic.com/photos/x" and treat "photos" as an image id. A URI that
					/// nothing matches gets the plain browser service.
					/// </summary>
					public static Service Factory(string uri)
					{
						Match match;
						if ((match = TwitterUriPattern.Match(uri)).Success)
						{
							// Priority within a Twitter match is status id, then favorites, then
							// list, otherwise the user timeline.
							if (match.Groups["id"].Success)
								return new TwitterStatus(match.Groups["user"].Value, Convert.ToDecimal(match.Groups["id"].Value));
							else if (match.Groups["favorites"].Success)
								return new TwitterUser(match.Groups["user"].Value, TwitterUserMode.Favorites);
							else if (match.Groups["list"].Success)
								return new TwitterList(match.Groups["user"].Value, match.Groups["list"].Value);
							else 
								return new TwitterUser(match.Groups["user"].Value, TwitterUserMode.User);
						}
						else if ((match = Regex.Match(uri, @"https?://(?:favotter\.net/(?:user/(?<screenName>.*?)|status\.php\?id=(?<id>\d*))$|favstar\.fm/users/(?<screenName>[^/]*)(?:/status/(?<id>\d*))?)", RegexOptions.Compiled | RegexOptions.IgnoreCase)).Success)
						{
							if (match.Groups["id"].Success)
								return new TwitterStatus(match.Groups["screenName"].Value, Convert.ToDecimal(match.Groups["id"].Value));
							else
								return new Favorited(match.Groups["screenName"].Value);
						}
						else if ((match = Togetter.Pattern.Match(uri)).Success)
						{
							return new Togetter(match);
						}
						else if ((match = Twitpic.Pattern.Match(uri)).Success)
						{
							return new Twitpic(match);
						}
						else if ((match = Pixiv.Pattern.Match(uri)).Success)
						{
							return new Pixiv(match);
						}
						else if ((match = Photozou.Pattern.Match(uri)).Success)
						{
							return new Photozou(match);
						}
						else if ((match = Twipple.Pattern.Match(uri)).Success)
						{
							return new Twipple(match);
						}
						else if ((match = Reblog.Pattern.Match(uri)).Success)
						{
							return new Reblog(match);
						}
						// Image extractors run last; null means none matched.
						Service service = Image.Factory(uri);
						if (service != null)
							return service;
						return new Service();
					}
					public class TwitterUser : Service
					{
						private string screenName;
						private TwitterUserMode mode;
						public TwitterUser(string screenName, TwitterUserMode mode)
						{
							this.screenName = screenName;
							this.mode = mode;
						}
						/// <summary>
						/// Any mode other than Favorites opens the user's timeline.
						/// </summary>
						public override void SubAction(ActionContext context)
						{
							switch (mode)
							{
								case TwitterUserMode.Favorites:
									TimelineForm.ShowFavorites(context.Account, screenName);
									break;
								case TwitterUserMode.User:
								default:
									TimelineForm.ShowUserTimeline(context.Account, screenName);
									break;
							}
						}
					}
					public class TwitterList : Service
					{
						private string screenName;
						private string listName;
						public TwitterList(string screenName, string listName)
						{
							this.screenName = screenName;
							this.listName = listName;
						}
						public override void SubAction(ActionContext context)
						{
							TimelineForm.ShowList(context.Account, screenName, listName);
						}
					}
					public enum TwitterUserMode
					{
						User,
						Favorites
					}
					/// <summary>
					/// Stores the author and numeric id taken from the matched address and opens
					/// TimelineForm.ShowReplies for them.
					/// </summary>
					public class TwitterStatus : Service
					{
						string screenName;
						decimal statusId;
						public TwitterStatus(string screenName, decimal statusId)
						{
							this.screenName = screenName;
							this.statusId = statusId;
						}
						public override void SubAction(ActionContext context)
						{
							TimelineForm.ShowReplies(context.Account, screenName, statusId);
						}
					}
					/// <summary>
					/// Opens the favorited view for a user, chosen for favotter and favstar pages
					/// without a status id.
					/// </summary>
					public class Favorited : Service
					{
						string screenName;
						public Favorited(string screenName)
						{
							this.screenName = screenName;
						}
						public override void SubAction(ActionContext context)
						{
							TimelineForm.ShowFavorited(context.Account, screenName);
						}
					}
					/// <summary>
					/// Parses the numeric id at construction, so a click only opens the pickup view
					/// for it.
					/// </summary>
					public class Togetter : Service
					{
						public static readonly Regex Pattern = new Regex(@"https?://(m\.)?togetter\.com/li/(?<id>\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
						public decimal Id { get; private set; }
						public Togetter(Match match)
						{
							Id = Convert.ToDecimal(match.Groups["id"].Value);
						}
						public override void SubAction(ActionContext context)
						{
							TimelineForm.ShowPickup(context.Account, Id);
						}
					}
					/// <summary>
					/// Member pages only; illust pages fail this pattern and reach PixivExtractor
					/// among the image extractors.
					/// </summary>
					public class Pixiv : Service
					{
						public static readonly Regex Pattern = new Regex(@"https?://www\.pixiv\.net/member(_illust)?\.php\?id=(?<id>\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
						public decimal Id { get; private set; }
						public Pixiv(decimal id)
						{
							Id = id;
						}
						public Pixiv(Match match)
							: this(Convert.ToDecimal(match.Groups["id"].Value))
						{
						}
						public override void SubAction(ActionContext context)
						{
							new TimelineForm(context.Account, new PixivTimeline(context.Account, Id)).Show();
						}
					}
					/// <summary>
					/// A user's photo list, opened as a Twitpic user timeline in a new form.
					/// </summary>
					public class Twitpic : Service
					{
						public static readonly Regex Pattern = new Regex(@"https?://twitpic\.com/photos/(?<screenName>[^/]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
						public string ScreenName { get; private set; }
						public Twitpic(string screenName)
						{
							ScreenName = screenName;
						}
						public Twitpic(Match match)
							: this(match.Groups["screenName"].Value)
						{
						}
						public override void SubAction(ActionContext context)
						{
							new TimelineForm(context.Account, new TwitpicUserTimeline(context.Account, ScreenName)).Show();
						}
					}
					/// <summary>
					/// A user's top page, opened as a Photozou timeline.
					/// </summary>
					public class Photozou : Service
					{
						public static readonly Regex Pattern = new Regex(@"https?://photozou\.jp/photo/top/(?<id>\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
						public decimal Id { get; private set; }
						public Photozou(decimal id)
						{
							Id = id;
						}
						public Photozou(Match match)
							: this(Convert.ToDecimal(match.Groups["id"].Value))
						{
						}
						public override void SubAction(ActionContext context)
						{
							new TimelineForm(context.Account, new PhotozouTimeline(context.Account, Id)).Show();
						}
					}
					/// <summary>
					/// A user page, opened as a Twipple timeline; single photo pages are left to
					/// TwippleExtractor, whose pattern excludes "user/".
					/// </summary>
					public class Twipple : Service
					{
						public static readonly Regex Pattern = new Regex(@"https?://p\.twipple\.jp/user/(?<screenName>[^\/]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

						public string ScreenName { get; private set; }
						public Twipple(string screenName)
						{
							ScreenName = screenName;
						}
						public Twipple(Match match)
							: this(match.Groups["screenName"].Value)
						{
						}
						public override void SubAction(ActionContext context)
						{
							new TimelineForm(context.Account, new TwippleTimeline(context.Account, ScreenName)).Show();
						}
					}

					/// <summary>
					/// A Tumblr post. A direct "host/post/id" address sets Host and Id at
					/// construction. A short tumblr.com or tmblr.co address leaves Host null and Id
					/// at 0 until Prepare resolves it with SetHostAndId.
					/// </summary>
					public class Reblog : Service
					{
						public readonly static Regex Pattern = new Regex(@"https?://(?:(?<host>[^\.]+\.tumblr\.com)/post/(?<id>\d+)|(?<shorten>((?:www\.)?tumblr\.com|tmblr\.co)/\w+))", RegexOptions.IgnoreCase | RegexOptions.Compiled);
						public enum ReblogType
						{
							Unknown,
							Photo,
							Text,
							Link,
							Quote
						}
						/// <summary>
						/// Set only after Prepare succeeds, so the fetched fields are reused on
						/// later clicks; any failure leaves it false and the next click fetches
						/// again.
						/// </summary>
						private bool prepared;
						public ReblogType type;
						private string postId;
						private string reblogKey;
						private string imageUri;
						private string imageFileName;
						private string uri;
						private string title;
						private string body;

						public override bool NeedFormWindow { get { return true; } }
						public string Host { get; private set; }
						public decimal Id { get; private set; }
						public Reblog(Match match)
						{
							if (!match.Groups["shorten"].Success)
							{
								Host = match.Groups["host"].Value;
								Id = Convert.ToDecimal(match.Groups["id"].Value);
							}
						}
						/// <summary>
						/// A HEAD request with automatic redirects follows the short address; the
						/// host and the "/post/digits" part of the final address give Host and Id.
						/// If the final path has no such part, Convert.ToDecimal gets "" and throws
						/// FormatException, which reaches SubAction's catch.
						/// </summary>
						private void SetHostAndId()
						{
							var request = (HttpWebRequest)HttpWebRequest.Create(Parent.Text);
							request.Timeout = 10000;
							request.Method = "HEAD";
							var response = request.GetResponse();
							Host = response.ResponseUri.Host;
							var match = Regex.Match(response.ResponseUri.LocalPath, @"/post/(?<id>\d+)");
							response.Close();
							Id = Convert.ToDecimal(match.Groups["id"].Value);
						}

						/// <summary>
						/// Fetches on the first click, or again after a failure, then opens the
						/// preview that matches the post type. Any exception from the fetch is
						/// shown as an error balloon instead of being passed on.
						/// </summary>
						public override void SubAction(ActionContext context)
						{
							if (!prepared)
							{
								try
								{
									if (!Prepare(context))
										return;
								}
								catch (Exception e)
								{
									MessageBalloon.ShowErrorBalloon(context.ListViewItem, "Tumblr", "リブログが取得できませんでした", e);
									return;
								}
								prepared = true;
							}

							PreviewPanel.Context imageContext;
							switch (type)
							{
								case ReblogType.Photo:
									// The preview gets postId and reblogKey as its Id pair, and
									// the caption serves as both title and caption.
									imageContext = new PreviewPanel.Context
									{
										Tweet = Parent.Parent,
										ImageLocations = new string[] { imageUri },
										FileNames = new string[] { imageFileName },
										Service = PreviewPanel.ServiceEnum.Tumblr,
										Id = new string[] { postId, reblogKey },
										Title = title,
										Caption = title,
										Uri = uri,
									};
									context.Form.OpenImagePreview(imageContext);
									break;
								case ReblogType.Text:
									context.Form.OpenTextPreview(Parent.Parent, postId, reblogKey, title, body);
									break;
								case ReblogType.Link:
									context.Form.OpenLinkPreview(Parent.Parent, postId, reblogKey, uri, title, body);
									break;
								case ReblogType.Quote:
									context.Form.OpenQuotePreview(Parent.Parent, postId, reblogKey, uri, title, body);
									break;
								default:
									MessageBalloon.ShowErrorBalloon(context.ListViewItem, "Tumblr", "プレビューできないリブログ形式です");
									break;
							}
						}

						protected bool Prepare(ActionContext context)
						{
							if (Host == null)
							{
								try
								{
									SetHostAndId();
								}
								catch (WebException e)
								{
									MessageBalloon.ShowErrorBalloon(context.ListViewItem, "Tumblr", "短縮URLの展開中にエラーが発生しました", e);
									return false;
								}
							}

							XmlDocument doc = new XmlDocument();
							// With a null resolver, loading does not fetch external DTDs or
							// entities named in the response.
							doc.XmlResolver = null;
							try
							{
								string url = string.Format("http://{0}/api/read?id={1}", Host, Id);
								// The certificate callback is set just before the request and
								// reset to null in the finally block, whether loading succeeds or
								// fails.
								ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(RemoteCertificateValidationCallback);
								var request = (HttpWebRequest)HttpWebRequest.Create(url);
								request.Timeout = 10000;
								var response = request.GetResponse();
								using (var stream = response.GetResponseStream())
									doc.Load(stream);
							}
	                        catch (WebException e)
							{
								MessageBalloon.ShowErrorBalloon(context.ListViewItem, "Tumblr", "APIへのアクセス中にエラーが発生しました", e);
								return false;
							}
							finally
							{
								ServicePointManager.ServerCertificateValidationCallback = null;
							}

							// Only the first post is used. The XmlNodeList indexer returns null
							// when there is no post, and the attribute read below then throws,
							// which SubAction catches.
							XmlNode post = doc.SelectNodes("/tumblr/posts/post")[0];
							postId = post.Attributes["id"].Value;
							reblogKey = post.Attributes["reblog-key"].Value;

							// An unknown type still returns true, so the post counts as prepared
							// and each later click shows the unsupported-format balloon without
							// fetching again.
							switch (post.Attributes["type"].Value)
							{
								case "photo":
									ActionTypePhoto(context, post);
									break;
								case "regular":
									ActionTypeText(context, post);
									break;
								case "link":
									ActionTypeLink(context, post);
									break;
								case "quote":
									ActionTypeQuote(context, post);
									break;
								default:
									type = ReblogType.Unknown;
									break;
							}
							return true;
						}

						/// <summary>
						/// Picks the photo-url node with the largest max-width. Starting from
						/// int.MinValue means the first node always wins initially: widths 75, 500
						/// and 1280 select the 1280 one. With no photo-url nodes imageUri stays
						/// null.
						/// </summary>
						private void ActionTypePhoto(ActionContext context, XmlNode post)
						{
							type = ReblogType.Photo;
							imageUri = null;
							int curWidth = int.MinValue;
							foreach (XmlNode node in post.SelectNodes("photo-url"))
							{
								int width = Convert.ToInt32(node.Attributes["max-width"].Value);
								if (width > curWidth)
								{
									imageUri = node.InnerText;
									curWidth = width;
								}
							}
							imageFileName = Network.GetUriFileName(imageUri);
							// Prefixes the service name, so "abc.jpg" is saved as
							// "tumblr-abc.jpg".
							imageFileName = string.Format("tumblr-{0}", imageFileName);
							title = CleanUpText(post.SelectSingleNode("photo-caption").InnerText);
							uri = post.SelectSingleNode("photo-link-url").InnerText;
						}

						/// <summary>
						/// A missing title or body becomes ""; only the body goes through
						/// CleanUpText.
						/// </summary>
						private void ActionTypeText(ActionContext context, XmlNode post)
						{
							type = ReblogType.Text;

							XmlNode titleNode = post.SelectSingleNode("regular-title");
							title = titleNode == null ? "" : titleNode.InnerText;

							XmlNode bodyNode = post.SelectSingleNode("regular-body");
							body = bodyNode == null ? "" : CleanUpText(bodyNode.InnerText);
						}

						/// <summary>
						/// link-url is required; the title falls back to the URL when link-text is
						/// absent.
						/// </summary>
						private void ActionTypeLink(ActionContext context, XmlNode post)
						{
							type = ReblogType.Link;

							uri = post.SelectSingleNode("link-url").InnerText;

							XmlNode titleNode = post.SelectSingleNode("link-text");
							title = titleNode == null ? uri : titleNode.InnerText;

							XmlNode descNode = post.SelectSingleNode("link-description");
							body = descNode == null ? "" : CleanUpText(descNode.InnerText);
						}

						/// <summary>
						/// The source is expected to hold an anchor. The first href and its link
						/// text become uri and title; with no anchor both are empty strings,
						/// because a failed match's groups have empty values.
						/// </summary>
						private void ActionTypeQuote(ActionContext context, XmlNode post)
						{
							type = ReblogType.Quote;

							body = post.SelectSingleNode("quote-text").InnerText;
							body = CleanUpText(body);

							string src = post.SelectSingleNode("quote-source").InnerText;
							var match = Regex.Match(src, "<a[^>]*href=\"(?<uri>[^\"]*)\"[^>]*>(?<title>[^<]*)</a>");
							uri = match.Groups["uri"].Value;
							title = match.Groups["title"].Value;
						}

						/// <summary>
						/// Turns post HTML into plain text with CRLF line breaks. Raw newlines are
						/// dropped first, so only &lt;br&gt; and paragraph breaks produce lines;
						/// tags are stripped last. Example:
						/// "&lt;p&gt;a&lt;br/&gt;b&lt;/p&gt;\n&lt;p&gt;c&lt;/p&gt;" becomes
						/// "a\r\nb\r\n\r\nc". Entities such as &amp;amp; are left as they are.
						/// </summary>
						private static string CleanUpText(string text)
						{
							if (text == null)
								return string.Empty;

							text = Regex.Replace(text, @"\r|\n", "");
							text = Regex.Replace(text, @"<br ?/?>", "\r\n");
							text = Regex.Replace(text, @"</p>\s*<p[^>]*>", "\r\n\r\n");
							text = Regex.Replace(text, @"<[^>]*>", "");
							return text;
						}

						private static bool RemoteCertificateValidationCallback(Object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
						{
							if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
								return true;
							if (sslPolicyErrors != System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch)
								return false;
							var match = Regex.Match(certificate.Subject, @"CN=(.*?),");
							return match.Groups[1].Value == @"www.tumblr.com";
						}
					}

					/// <summary>
					/// An image link handled by the Extractor that matched it. Prepare runs the
					/// extractor once and caches the image addresses and file names; SubAction then
					/// opens a single-image or multi-page preview depending on how many images
					/// there are.
					/// </summary>
					public class Image : Service, ImagePreviewable
					{
						/// <summary>
						/// The base extractor treats the matched address as the image itself.
						/// GenerateFileName puts the extractor name in front, so name "Direct" and
						/// file "a.jpg" give "Direct-a.jpg".
						/// </summary>
						public class Extractor
						{
							protected string name;
							protected Regex uriPattern;
							public virtual PreviewPanel.ServiceEnum PreviewService { get; set; }
							public Extractor(string name, Regex uriPattern, PreviewPanel.ServiceEnum previewService = PreviewPanel.ServiceEnum.Default)
							{
								this.name = name;
								this.uriPattern = uriPattern;
								this.PreviewService = previewService;
							}
							public Extractor(string name, string uriPattern, PreviewPanel.ServiceEnum previewService = PreviewPanel.ServiceEnum.Default)
								: this(name, new Regex(uriPattern, RegexOptions.IgnoreCase | RegexOptions.Compiled), previewService)
							{
							}

							public Match Match(string uri)
							{
								return uriPattern.Match(uri);
							}

							/// <summary>
							/// Wraps the single result in one-element lists; they are assigned even
							/// when the result is false.
							/// </summary>
							public virtual bool PrepareImage(Image image, Match matchUri, ActionContext context)
							{
								string uri, fileName;
								bool ret = PrepareSingleImage(image, matchUri, context, out uri, out fileName);
								image.imageUris = new[] { uri };
								image.fileNames = new[] { fileName };

								return ret;
							}

							public virtual bool PrepareSingleImage(Image image, Match matchUri, ActionContext context, out string imageUri, out string fileName)
							{
								string sourceUri = matchUri.Value;
								// Patterns without an "id" group give an unsuccessful group, so id
								// becomes "".
								image.id = matchUri.Groups[@"id"].Value;

								imageUri = sourceUri;
								fileName = GenerateFileName(Network.GetUriFileName(sourceUri));
								return true;
							}

							protected string GenerateFileName(string fileName)
							{
								return string.Format("{1}-{0}", fileName, name);
							}

							/// <summary>
							/// Galleries are off by default; extractors that can open the
							/// uploader's other images override both members.
							/// </summary>
							public virtual bool HasShowImageList { get { return false; } }
							public virtual void ShowImageList(Account account, Image image) { }
						}

						#region Extractors
						/// <summary>
						/// Two steps. getSourceUri, if given, maps the matched address to another
						/// address. With no imagePattern that address is the image. Otherwise the
						/// page at that address is downloaded, and imagePattern's "uri" group is
						/// the image, with optional "userName" and "name" groups.
						/// </summary>
						public class ServiceExtractor : Extractor
						{
							protected Regex imagePattern;
							protected Func<Match, string> getSourceUri;
							protected ServiceExtractor(string name, string uriPattern, PreviewPanel.ServiceEnum previewService = PreviewPanel.ServiceEnum.Default)
								: base(name, uriPattern, previewService)
							{
							}
							public ServiceExtractor(string name, string uriPattern, string imagePattern, Func<Match, string> getSourceUri, PreviewPanel.ServiceEnum previewService = PreviewPanel.ServiceEnum.Default)
								: base(name, uriPattern, previewService)
							{
								// A null pattern keeps direct mode. An empty string, as
								// DrawrExtractor passes, still creates a pattern and so selects
								// the download path.
								if(imagePattern != null)
									this.imagePattern = new Regex(imagePattern, RegexOptions.Compiled | RegexOptions.Singleline);
								this.getSourceUri = getSourceUri;
							}
							public ServiceExtractor(string name, string uriPattern, string imagePattern, PreviewPanel.ServiceEnum previewService = PreviewPanel.ServiceEnum.Default)
								: this(name, uriPattern, imagePattern, null, previewService)
							{
							}
							public ServiceExtractor(string name, string uriPattern, Func<Match, string> getSourceUri, PreviewPanel.ServiceEnum previewService = PreviewPanel.ServiceEnum.Default)
								: this(name, uriPattern, null, getSourceUri, previewService)
							{
							}

							public override bool PrepareSingleImage(Image image, Match matchUri, ActionContext context, out string imageUri, out string fileName)
							{
								string sourceUri = getSourceUri == null ? matchUri.Value : getSourceUri(matchUri);
								image.id = matchUri.Groups[@"id"].Value;

								if (imagePattern == null)
								{
									imageUri = sourceUri;
									fileName = GenerateFileName(Network.GetUriFileName(imageUri));
									return true;
								}

								Match source = MatchSource(sourceUri);
								// Read before the success check; on a failed match it is "",
								// fileName stays null and the false result makes Image.Prepare
								// show a balloon.
								imageUri = source.Groups[@"uri"].Value;
								fileName = null;
								if (!source.Success)
									return false;
								image.userName = source.Groups["userName"].Value ?? image.userName;
								if (!System.Uri.IsWellFormedUriString(imageUri, UriKind.Absolute))
									imageUri = new System.Uri(new System.Uri(sourceUri), imageUri).AbsoluteUri;
								// A "name" group in the page pattern takes priority over the file
								// name taken from the image address.
								fileName = GenerateFileName(
										source.Groups["name"].Success ?
										source.Groups["name"].Value :
										Network.GetUriFileName(imageUri));
								return true;
							}

							private Match MatchSource(string uri)
							{
								return MatchSource(uri, imagePattern);
							}
							/// <summary>
							/// Downloads the page as UTF-8 with a User-Agent header and the page
							/// itself as Referer. Download errors throw WebException, which
							/// Image.Prepare turns into a balloon.
							/// </summary>
							protected Match MatchSource(string uri, Regex imagePattern)
							{
								WebClient web = new WebClient();
								web.Encoding = System.Text.Encoding.UTF8;
								web.Headers["User-Agent"] = "Mozilla/4.0 (compatible; Twixplorer [Explorer like Twitter client])";
								web.Headers["Referer"] = uri;
								string source = web.DownloadString(uri);
								return imagePattern.Match(source);
							}
						}
						#region ServiceExtractors
						#region Twitter
						/// <summary>
						/// getSourceUri maps the page to its /show/full/ address, which is used as
						/// the image because there is no page pattern. The override first queries
						/// the media XML for the uploader and file type.
						/// </summary>
						public class TwitpicExtractor : ServiceExtractor
						{
							public override PreviewPanel.ServiceEnum PreviewService { get { return PreviewPanel.ServiceEnum.Twitpic; } }
							public TwitpicExtractor() : base("Twitpic",  @"(https?://(?:www\.)?twitpic\.com/(?<id>\w+))(?:/full)?", m => "http://twitpic.com/show/full/" + m.Groups["id"].Value)
							{
							}

							public override bool PrepareSingleImage(Image image, Match matchUri, ActionContext context, out string imageUri, out string fileName)
							{
								// 画像削除対応のためAPIを使用する
								var getMediaShowUri = string.Format("http://api.twitpic.com/2/media/show.xml?id={0}", matchUri.Groups[2]);
								WebClient web = new WebClient();
								web.Encoding = System.Text.Encoding.UTF8;
								string mediaXml = web.DownloadString(getMediaShowUri);
								Match userNameMatch = Regex.Match(mediaXml, "<username>([^<]*)</username>");
								image.userName = userNameMatch.Groups[1].Value;
								Match typeMatch = Regex.Match(mediaXml, "<type>([^<]*)</type>");

								var ret = base.PrepareSingleImage(image, matchUri, context, out imageUri, out fileName);
								// Replaces the base file name with the decimal form of the id plus
								// the type from the XML: id "1a" with type "jpg" gives
								// "Twitpic-46.jpg".
								fileName = GenerateFileName(ConvertBase36NumberToDecimal(matchUri.Groups["id"].Value) + "." + typeMatch.Groups[1].Value);

								return ret;
							}
							public override bool HasShowImageList { get { return true; } }
							public override void ShowImageList(Account account, Image image)
							{
								TimelineForm.ShowTwitpicUserTimeline(account, image.userName);
							}
							/// <summary>
							/// Reads the id as base 36, with digits first and then lowercase
							/// letters, from the last character up: "1a" is 1×36 + 10 = 46.
							/// </summary>
							private string ConvertBase36NumberToDecimal(string id)
							{
								double sum = 0;
								for (int i = 0; i < id.Length; ++i)
								{
									char c = id[id.Length - i - 1];
									sum += (c >= 'a' ? c - 'a' + 10 : c - '0') * Math.Pow(36, i);
								}
								return Convert.ToString(sum);
							}
						}
						/// <summary>
						/// The id group holds two numbers separated by a slash, and the photo_only
						/// page is searched for the linked img. ShowImageList uses the first
						/// number: "123/456" opens the timeline for 123.
						/// </summary>
						public class PhotozouExtractor : ServiceExtractor
						{
							public override PreviewPanel.ServiceEnum PreviewService { get { return PreviewPanel.ServiceEnum.Photozou; } }
							public PhotozouExtractor() : base("photozou", @"https?://(m\.)?photozou\.jp/photo/show/(?<id>\d+/\d+)",
							@"<a href=""/photo/show/(?:\d+)/(?:\d+)""><img src=""(?<uri>[^""]*)"" alt=""[^""]*""[^>]*></a>",
							m => "http://photozou.jp/photo/photo_only/" + m.Groups["id"].Value)
							{
							}
							public override bool HasShowImageList { get { return true; } }
							public override void ShowImageList(Account account, Image image)
							{
								decimal userId = Convert.ToDecimal(((string)image.id).Split('/')[0]);
								new TimelineForm(account, new PhotozouTimeline(account, userId)).Show();
							}
						}
						/// <summary>
						/// The image list comes from a downloaded CSV row instead of a page
						/// pattern; pages are downloaded to temp files and shown from there.
						/// </summary>
						public class PixivExtractor : ServiceExtractor
						{
							public override PreviewPanel.ServiceEnum PreviewService { get { return PreviewPanel.ServiceEnum.Pixiv; } }
							public PixivExtractor() : base("pixiv", @"https?://(?:www\.pixiv\.net/member_illust\.php\?.*?illust_id=|p\.tl/i/)(?<id>\d+)") { }
							public override bool PrepareImage(Image image, Match matchUri, ActionContext context)
							{
								var id = matchUri.Groups[@"id"].Value;
								var illustData = GetIllustData(Convert.ToInt64(id));
								if (illustData == null)
								{
									MessageBalloon.ShowErrorBalloon(context.ListViewItem, @"pixiv", "画像データが取得できませんでした");
									return false;
								}
								// Field 1 becomes the second element of id, which ShowImageList
								// passes to PixivTimeline; id turns into a string array here,
								// unlike other extractors.
								var illustId = illustData[1];
								image.id = new[] { id, illustId };
								image.userName = illustData[5];
								image.title = illustData[3];
								image.caption = illustData[18];
								var matchThumbUri = Regex.Match(illustData[6], @"^(http://[^\.]*\.pixiv\.net/img/[^/]*/)mobile/(\d*)_\d+x\d+\.jpg$");
								var baseUri = matchThumbUri.Groups[1].Value;
								var uniqueId = matchThumbUri.Groups[2].Value;
								var extension = illustData[2];

								int maxPage;
								string drawFormat, saveFormat;
								// An empty field 19 means one image. Otherwise it is the page
								// count: with 3 pages and extension "jpg" the remote names are
								// "12345_p0.jpg" to "12345_p2.jpg" and the saved names are
								// "12345_p00.jpg" to "12345_p02.jpg".
								if (illustData[19] == string.Empty)
								{
									// 一枚絵
									maxPage = 1;
									drawFormat = @"{0}.{1}";
									saveFormat = @"{0}.{1}";
								}
								else
								{
									// 複数枚絵
									maxPage = Convert.ToInt32(illustData[19]);
									drawFormat = @"{0}_p{2}.{1}";
									saveFormat = @"{0}_p{2:D2}.{1}";
								}

								image.fileNames = new List<string>();
								image.imageUris = new List<string>();
								// Each page is downloaded to a new temp file, and its file URI
								// goes into imageUris so the preview reads local copies; the
								// argument 10000 is passed to the PixivWebClient constructor.
								var web = new PixivWebClient(10000);
								for (int page = 0; page < maxPage; ++page)
								{
									var drawFileName = string.Format(drawFormat, uniqueId, extension, page);
									var remoteUri = baseUri + drawFileName;
									var saveFileName = string.Format(saveFormat, uniqueId, extension, page);
									var tempFileName = Path.GetTempFileName();

									web.DownloadFile(remoteUri, tempFileName);
									var localUri = new System.Uri(tempFileName).AbsoluteUri;
									image.fileNames.Add(GenerateFileName(saveFileName));
									image.imageUris.Add(localUri);
								}

								return true;
							}
							/// <summary>
							/// An empty response means there is no data and gives null; otherwise
							/// only the first parsed row is used.
							/// </summary>
							private IList<string> GetIllustData(long illustId)
							{
								var url = string.Format("http://iphone.pxv.jp/iphone/illust.php?illust_id={0}", illustId);
								WebClient web = new WebClient();
								web.Encoding = System.Text.Encoding.UTF8;
								var csv = web.DownloadString(url);
								if (csv == string.Empty)
									return null;
								var data = PixivWebClient.ConvertPixivCSV(csv);
								return data.First();
							}
							public override bool HasShowImageList { get { return true; } }
							public override void ShowImageList(Account account, Image image)
							{
								decimal userId = Convert.ToDecimal(((string[])image.id)[1]);
								new TimelineForm(account, new PixivTimeline(account, userId)).Show();
							}
						}
						public class TwippleExtractor : ServiceExtractor
						{
							public override PreviewPanel.ServiceEnum PreviewService { get { return PreviewPanel.ServiceEnum.Twipple; } }
							/// <summary>
							/// Uses the first captured code; the /show/orig/ address is used
							/// directly as the image.
							/// </summary>
							public TwippleExtractor() : base("twipple", @"https?://p\.twipple\.jp/(?!user/)(\w+)", m => "http://p.twipple.jp/show/orig/" + m.Groups[1].Value) { }
							public override bool HasShowImageList { get { return true; } }
							public override void ShowImageList(Account account, Image image)
							{
								new TimelineForm(account, new TwippleTimeline(account, GetUserName(image))).Show();
							}
							/// <summary>
							/// Caches the uploader name. With an owning tweet, its author is used;
							/// without one, the Twipple page is downloaded and searched for a user
							/// link.
							/// </summary>
							string GetUserName(Image image)
							{
								if (image.userName == null)
								{
									if (image.Parent.Parent == null)
									{
										// image.Uri is the expanded address shown on the item, so
										// the page fetched here is the photo page itself.
										Match match = MatchSource(image.Uri, new Regex("http://p\\.twipple\\.jp/user/(?<userName>[^\"]*)"));
										image.userName = match.Groups[@"userName"].Value;
									}
									else
									{
										image.userName = image.Parent.Parent.User.ScreenName;
									}
								}
								return image.userName;
							}
						}
						public class DrawrExtractor : ServiceExtractor
						{
							/// <summary>
							/// Passing "" makes the base class take the page-download path; the
							/// real pattern is set on each call.
							/// </summary>
							public DrawrExtractor()
								: base("drawr", @"https?://drawr\.net/show\.php\?id=\d+#(?<rid>rid\d+)", "", PreviewPanel.ServiceEnum.Default)
							{
							}
							public override bool PrepareSingleImage(Image image, Match matchUri, ActionContext context, out string imageUri, out string fileName)
							{
								// Builds a pattern tied to the "rid" anchor from the address, so
								// the image found is the one under that anchor; it replaces
								// imagePattern on this shared instance before the base lookup
								// runs.
								imagePattern = new Regex(string.Format(@"<a name=""{0}"">.*?<img src=""(?<uri>[^""]*)"" alt="""" /></a></div>", matchUri.Groups["rid"].Value), RegexOptions.Singleline | RegexOptions.IgnoreCase);
								return base.PrepareSingleImage(image, matchUri, context, out imageUri, out fileName);
							}
						}
						#endregion
						#endregion
						/// <summary>
						/// Expands a short link by a HEAD request that follows redirects, then
						/// matches the final address with the wrapped extractor and lets it fetch
						/// the images; a final address it does not match shows an unknown-service
						/// balloon.
						/// </summary>
						public class PipeExtractor : Extractor
						{
							Extractor pipe;
							public PipeExtractor(string name, string uriPattern, Extractor pipe)
								: base(name, uriPattern)
							{
								this.pipe = pipe;
							}

							public override bool PrepareImage(Image image, Match matchUri, ActionContext context)
							{
								string uri = matchUri.Value;
								var request = (HttpWebRequest)HttpWebRequest.Create(uri);
								request.AllowAutoRedirect = true;
								request.Method = "HEAD";
								var response = request.GetResponse();
								uri = response.ResponseUri.AbsoluteUri;
								response.Close();
								if (!(matchUri = pipe.Match(uri)).Success)
								{
									MessageBalloon.ShowErrorBalloon(context.ListViewItem, @"画像", "サービスが不明です");
									return false;
								}
								return pipe.PrepareImage(image, matchUri, context);
							}
							public virtual bool HasShowImageList { get { return pipe.HasShowImageList; } }
							public virtual void ShowImageList(Account account, Image image)
							{
								pipe.ShowImageList(account, image);
							}
						}
						#endregion

						public TweetWrapper Tweet { get { return Parent.Parent; } }
						/// <summary>
						/// Kept in its own field so the list below and the short-link PipeExtractor
						/// share one instance. The sizes page is searched for either the
						/// original-size download link or the displayed photo.
						/// </summary>
						private static Extractor flickrExtractor = new ServiceExtractor("Flickr",			@"https?://www\.flickr\.com/photos/(?<user>[^/]*)/(?<id>\d+)",
									@"(<a href=""(?<uri>[^""]+)"">\s+Download the Original size of this photo)|(<div id=""allsizes-photo"">.*?<img src=""(?<uri>[^""]+)"">)",
									m=>@"http://www.flickr.com/photos/"+m.Groups["user"].Value+"/"+m.Groups["id"].Value+@"/sizes/o/in/photostream/");
						/// <summary>
						/// Factory tests these in order and the first match wins. "Direct" comes
						/// first and takes any address ending in an image extension. The plain
						/// "Drawr" entry's lookahead rejects addresses with "#rid", which fall
						/// through to DrawrExtractor at the end.
						/// </summary>
						private static readonly Extractor[] Extractors = new Extractor[] {
								new Extractor("Direct",	@"^https?://.*\.(jpe?g|png|gif|bmp|tiff?)$", PreviewPanel.ServiceEnum.Default),
								new TwitpicExtractor(),
								new TwippleExtractor(),
								new PhotozouExtractor(),
								new ServiceExtractor("Movapic", @"https?://movapic\.com/([^\/]+/)?pic/[0-9a-f]+", @"<img class=""image"" src=""(?<uri>[^""]+)""/>"),
								new ServiceExtractor("Yfrog",	@"https?://yfrog\.com/(z/|f/)?(?<id>\w+)",
									@"""/user/(?<userName>[^/]+)/photos"".*div id=""the-image"".*<img src=""(?<uri>[^""]+)""",
									m => "http://yfrog.com/z/" + m.Groups[@"id"].Value),
								new ServiceExtractor("Photomemo",		@"https?://photomemo\.jp/[^/]+/\d+",
									@"<img[^>]*class=""main""[^>]*src=""(?<uri>[^""]+)""[^>]*/>"),
								new ServiceExtractor("Hatena fotolife",	@"https?://f\.hatena\.ne\.jp/[^/]+/\d+",
									@"<img id=""foto-for-html-tag-\d+""[^>]*src=""(?<uri>[^""]+)""[^>]*/>"),
								new ServiceExtractor("twittie",			@"https?://p\.twittie\.jp/\w+",
									@"<a href=""(?<uri>[^""]+)"" target=""_bank""><img src=""(?<uri2>[^""]+)"" alt=""twittie"" style=""max-width:540px; max-height:480px"" />"),
								new ServiceExtractor("tweetphoto",		@"https?://tweetphoto\.com/\d+",
									@"<img src=""(?<uri>[^']+)"" alt="""" style=""max-width:290px"" />"),
								new ServiceExtractor("img.ly",			@"https?://img\.ly/\w+",
									@"<img[^>]*id=""the-image"" src=""(?<uri>[^""]*)""[^>]*/>"),
								new ServiceExtractor("twitvideo",		@"https?://twitvideo\.jp/(?:contents/img/|img/big/)?(\w+)",
									m=>"http://twitvideo.jp/img/big/"+m.Groups[1].Value),
								new ServiceExtractor("Twil",			@"https?://www\.docodemo\.jp/twil/view/(?<user>[^/]*)/[^/]*/\d{8}-\d{6}.html",
									@"<p id=""main_img""><a href=""(?<uri>[^""]+)"""),

								flickrExtractor,
								new PipeExtractor("Flickr", @"https?://(flic\.kr/p/|www\.flickr\.com/photo\.gne\?short=)(?<id>\w+)", flickrExtractor),
								new ServiceExtractor("mobypicture",		@"https?://www\.mobypicture\.com/user/(?<user>[^/]*)/view/(?<id>\d+)",
									@"<img id=""photo"" class=""imageLinkBorder"" src=""(?<uri>[^""]+)"" />",
									m=>string.Format(@"http://www.mobypicture.com/user/{0}/view/{1}/sizes/full", m.Groups[1].Value, m.Groups[2].Value)),
								new ServiceExtractor("Lockerz(Plixi)",	@"https?://((lockerz\.com/s)|(m\.)?plixi\.com/p)/(?<id>\d*)",
									@"<img id=""photo"" src=""(?<uri>[^""]+)"""),
								new ServiceExtractor("Drawr",	@"https?://drawr\.net/show\.php\?id=\d*(?!\d|#rid)",
									@"<a href=""#"" name=""draws"" jsel_plyr_tgl.*?><img src=""(?<uri>[^""]+)"" alt="""" />"),
								new ServiceExtractor("Instagram",		@"https?://instagr\.am/p/[^/]+/",
									@"<img ((class=""photo"" src=""(?<uri>[^""]+)"")|(src=""(?<uri>[^""]+)"" class=""photo"")) />"),
								new ServiceExtractor("Ow.ly",		@"https?://ow\.ly/i/[^/]+",
									@"<div class=""imageWrapper"">\s*<img src=""(?<uri>[^""]+)"" alt=""[^""]*"" title=""[^""]*"" />\s*</div>",
									m=>m.Value+"/original"),
								new ServiceExtractor("Twipl",			@"https?://(www\.)?twipl\.net/(?<id>[^/]+)",
									m=>@"http://api.twipl.net/show/large/"+m.Groups["id"].Value),
								new PixivExtractor(),
								new DrawrExtractor()
							};
						/// <summary>
						/// Every Image created for a match holds the same shared extractor
						/// instance.
						/// </summary>
						public static Service Factory(string uri)
						{
							foreach (var extractor in Extractors)
							{
								Match match;
								if ((match = extractor.Match(uri)).Success)
									return new Image(match, extractor);
							}
							return null;
						}
						Extractor extractor;
						Match match;
						bool prepared;
						IList<string> imageUris;
						IList<string> fileNames;
						public IList<string> ImageLocations { get { return imageUris; } }
						public IList<string> FileNames { get { return fileNames; } }
						public PreviewPanel.ServiceEnum Service { get { return extractor.PreviewService; } }
						/// <summary>
						/// Set by the extractor: a string for most, a string array for pixiv; each
						/// ShowImageList casts it to the form its extractor stores.
						/// </summary>
						object id;
						string caption;
						string title;
						public object Id { get { return id; } }
						string userName;
						public string ScreenName { get { return userName; } }
						public string Title { get { return title; } }
						public string Caption { get { return caption; } }
						/// <summary>
						/// The item's displayed text, which after expansion is the final page
						/// address.
						/// </summary>
						public string Uri { get { return Parent.Text; } }
						public override bool NeedFormWindow { get { return true; } }
						public Image(Match match, Extractor extractor)
						{
							this.match = match;
							this.extractor = extractor;
						}

						/// <summary>
						/// One image opens the single preview; two or more open the comic preview.
						/// </summary>
						public override void SubAction(ActionContext context)
						{
							if (!Prepare(context))
								return;
							if (imageUris.Count == 1)
								context.Form.OpenImagePreview(this);
							else
								context.Form.OpenComicPreview(this);
						}

						/// <summary>
						/// A false result from the extractor and any exception both show an error
						/// balloon; prepared is set only on success, so a later call tries again.
						/// </summary>
						protected bool Prepare(ActionContext context)
						{
							if (prepared)
								return true;
							try
							{
								if (!PrepareImage(context))
								{
									MessageBalloon.ShowErrorBalloon(context.ListViewItem, @"画像", "画像が取得できませんでした");
									return false;
								}
							}
							catch (Exception e)
							{
								MessageBalloon.ShowErrorBalloon(context.ListViewItem, @"画像", "画像が取得できませんでした", e);
								return false;
							}
							prepared = true;
							return true;
						}

						/// <summary>
						/// Virtual hook around the extractor call so subclasses can change how
						/// images are fetched.
						/// </summary>
						protected virtual bool PrepareImage(ActionContext context) { return extractor.PrepareImage(this, match, context); }

						public virtual void SaveImage(Account account, object balloonTarget, int page, bool autoSave)
						{
							ImagePreviewableExtention.SaveImage(this, account, balloonTarget, page, autoSave);
						}
						/// <summary>
						/// Fetches the images first if needed, then saves every location under the
						/// stored file names together with ScreenName.
						/// </summary>
						public void SaveAllImages(ActionContext context)
						{
							if (!Prepare(context))
								return;
							Network.SaveMultipleImage(context.Account, ImageLocations, FileNames, ScreenName, true);
						}
						public virtual void SaveAllImages(Account account, object balloonTarget, bool autoSave)
						{
							ImagePreviewableExtention.SaveAllImages(this, account, balloonTarget, autoSave);
						}

						public bool HasShowImageList { get { return extractor.HasShowImageList; } }
						public void ShowImageList(Account account)
						{
							extractor.ShowImageList(account, this);
						}
					}
				}
			}
			#endregion
		}
		#endregion

        #region TweetWrapper

        /// <summary>
        /// Adds account-bound actions for statuses with real ids. Each request runs asynchronously
        /// with a 60-second timeout, and its callback updates the cached state or shows an error
        /// balloon.
        /// </summary>
        public abstract class TwitterStatusBase : TweetWrapper
        {
            /// <summary>
            /// 非公式リツイート
            /// </summary>
            public override bool IsInformalityRetweet
            {
                // Computed on first access and cached in isRetweet; later changes to IncludeItems
                // do not refresh it.
                get
                {
                    if (isRetweet == null)
                        GetRetweet();
                    return isRetweet.Value;
                }
            }
            /// <summary>
            /// 非公式リツイートへのリンク
            /// </summary>
            public override IncludeItem.User.InformalityRetweet InformalityRetweetTo
            {
                get
                {
                    if (isRetweet == null)
                        GetRetweet();
                    return retweetTo;
                }
            }

            IncludeItem.User.InformalityRetweet retweetTo;
            bool? isRetweet;
            void GetRetweet()
            {
                // Takes the first InformalityRetweet in list order; user items come first, so this
                // is the first RT-style match in the text.
                retweetTo = (IncludeItem.User.InformalityRetweet)IncludeItems.FirstOrDefault(item => item is IncludeItem.User.InformalityRetweet);
                isRetweet = retweetTo != null;
            }

            #region Actions
            public override bool IsDeletable(string screenName)
            {
                if (!HasId)
                    return false;
                // Deletable only when the status has an id and its author's screen name equals the
                // given one.
                return User.ScreenName == screenName;
            }
            public override void Delete(Account account)
            {
                // The delete runs asynchronously; the callback only reports failures and does not
                // change any local state.
                TwitterStatusAsync.Delete(account.OAuthTokens, Id, new OptionalProperties(), TimeSpan.FromSeconds(60), (result) => DeleteResponse(account, result));
            }
            private void DeleteResponse(Account account, TwitterAsyncResponse<TwitterStatus> result)
            {
                if (result.Result != RequestResult.Success)
                {
                    // null fills the unused {0}, so {1} and {2} show the author and text, as in
                    // the other messages.
                    MessageBalloon.ShowErrorBalloon(account, String.Format("ツイート削除に失敗しました。\r\n{1}:{2}",
                        null, User.ScreenName, Text), result.ErrorMessage);
                }
            }

            public override bool IsFavoritable(string screenName)
            {
                if (!HasId)
                    return false;
                return User.ScreenName != screenName;
            }
            public override void SetFavorite(Account account, bool value)
            {
                // Skips the request when the known state already equals the requested one; an
                // unknown state (null) always sends it.
                if (IsFavorited != null && IsFavorited.Value == value)
                    return;
                if (value)
                    TwitterFavoriteAsync.Create(account.OAuthTokens, Id, new OptionalProperties(), TimeSpan.FromSeconds(60), (result) => SetFavoriteResponse(account, value, result));
                else
                    TwitterFavoriteAsync.Delete(account.OAuthTokens, Id, new OptionalProperties(), TimeSpan.FromSeconds(60), (result) => SetFavoriteResponse(account, value, result));
            }
            private void SetFavoriteResponse(Account account, bool value, TwitterAsyncResponse<TwitterStatus> result)
            {
                // An "already favorited" reply shows a balloon but falls through to set
                // IsFavorited, so the local state still becomes value.
                if (result.Result == RequestResult.Unknown
                    && (result.ErrorMessage ?? "").Contains("You have already favorited this status."))
                {
                    MessageBalloon.ShowErrorBalloon(account, "お気に入りエラー", String.Format(
                        "既にお気に入りに追加しています。\r\n{1}:{2}",
                        null, User.ScreenName, Text));
                }
                else if (result.Result != RequestResult.Success)
                {
                    MessageBalloon.ShowErrorBalloon(account, "お気に入りエラー", String.Format(
                        "お気に入り{0}に失敗しました。\r\n{1}:{2}",
                        value ? "追加" : "削除", User.ScreenName, Text), result.ErrorMessage);
                    return;
                }
                IsFavorited = value;
            }

            public override bool IsRetweetable(string screenName)
            {
                if (!HasId)
                    return false;
                return User.ScreenName != screenName;
            }

            public override void Retweet(Account account, bool value)
            {
                if (IsRetweeted != null && IsRetweeted.Value == value)
                    return;
                // Cancelling deletes RetweetedStatusId, which a successful retweet stores from the
                // response.
                if (value)
                    TwitterStatusAsync.Retweet(account.OAuthTokens, Id, new OptionalProperties(), TimeSpan.FromSeconds(60), (result) => RetweetResponse(account, value, result));
                else
                    TwitterStatusAsync.Delete(account.OAuthTokens, RetweetedStatusId, new OptionalProperties(), TimeSpan.FromSeconds(60), (result) => RetweetResponse(account, value, result));
            }

            private void RetweetResponse(Account account, bool value, TwitterAsyncResponse<TwitterStatus> result)
            {
                // An "already shared" reply marks the status as retweeted but leaves
                // RetweetedStatusId unchanged.
                if (result.Result == RequestResult.Unknown && result.Content.Contains("sharing is not permissable for this status"))
                {
                    MessageBalloon.ShowErrorBalloon(account, String.Format("既にリツイートしています。\r\n{1}:{2}",
                        null, User.ScreenName, Text));
                    IsRetweeted = true;
                }
                else if (result.Result != RequestResult.Success)
                {
                    MessageBalloon.ShowErrorBalloon(account, String.Format("{0}に失敗しました。\r\n{1}:{2}",
                        value ? "リツイート" : "リツイートのキャンセル",
                        User.ScreenName, Text), result.ErrorMessage);
                }
                else
                {
                    // After a retweet the response object is the new retweet status, and its id is
                    // what a later cancel deletes.
                    IsRetweeted = value;
                    RetweetedStatusId = result.ResponseObject.Id;
                }
            }
            #endregion
        }
        #endregion
    }
}
