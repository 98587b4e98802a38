/*
 * Shared regular expressions for finding URLs and unofficial retweet prefixes in tweet text.
 */
using System;
using System.Text.RegularExpressions;

namespace Twixplorer
{
    public static class Constants
    {
        /// <summary>
        /// ツイート中のURL（"ttp://"で始まる書き方も含む）。ttpグループは先頭の"h"を除いたURL
        /// </summary>
        public static readonly Regex UriPattern = new Regex(@"h?(?<ttp>ttps?://[-_.!~*'()a-zA-Z0-9;/?:@&=+$,%#]+)", RegexOptions.Compiled);

        /// <summary>
        /// 非公式RT（"RT @user: comment"、QT、MT）。Match.IndexはRT部分の開始位置
        /// </summary>
        public static readonly Regex RTPattern = new Regex(@"(?<![a-zA-Z0-9_])[RQM]T\s*:?\s*\.?[@＠](?<user>[a-zA-Z0-9_]{1,15})\s*:?\s*(?<comment>.*)", RegexOptions.Compiled | RegexOptions.Singleline);
    }
}
