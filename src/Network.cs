/*
 * Network helpers: saving images (through a dialog, or straight into FileSaveDirectory), the file
 * name of a URI, and a GET request whose outcome is shown in a balloon at a control.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace Twixplorer.Utils
{
    public static class Network
    {
        /// <summary>
        /// null: cancelled, true: saved, false: failed
        /// </summary>
        public static bool? SaveImage(Account account, string uri, string fileName, string screenName, bool autoSave)
        {
            // With autoSave, the file goes straight into FileSaveDirectory under fileName;
            // otherwise the user picks the path.
            string path;
            if (autoSave)
                path = Path.Combine(Program.UserSettings.FileSaveDirectory, fileName);
            else
            {
                using (var dialog = new SaveFileDialog { FileName = fileName, Title = screenName })
                {
                    // Cancelling returns null. This is kept apart from false, which means the
                    // download failed.
                    if (dialog.ShowDialog() != DialogResult.OK)
                        return null;
                    path = dialog.FileName;
                }
            }
            return Download(new[] { uri }, new[] { path });
        }

        public static bool? SaveMultipleImage(Account account, IList<string> uris, IList<string> fileNames, string screenName, bool autoSave)
        {
            // Also the folder the dialog starts in.
            string directory = Program.UserSettings.FileSaveDirectory;
            if (!autoSave)
            {
                using (var dialog = new FolderBrowserDialog { SelectedPath = directory, Description = screenName })
                {
                    if (dialog.ShowDialog() != DialogResult.OK)
                        return null;
                    directory = dialog.SelectedPath;
                }
            }
            var paths = new List<string>();
            // uris and fileNames pair up by index. Download walks uris.Count entries, so paths
            // needs at least that many.
            foreach (var fileName in fileNames)
                paths.Add(Path.Combine(directory, fileName));
            return Download(uris, paths);
        }

        private static bool Download(IList<string> uris, IList<string> paths)
        {
            // Downloads run one after another and stop at the first failure. Any exception gives
            // false, and files written before it stay on disk.
            try
            {
                using (var web = new WebClient())
                {
                    for (int i = 0; i < uris.Count; ++i)
                        web.DownloadFile(uris[i], paths[i]);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// "http://a/b/c.jpg?x=1" -> "c.jpg"
        /// </summary>
        public static string GetUriFileName(string uri)
        {
            string path = uri.Split('?', '#')[0];
            // Without a slash, the whole string is returned (LastIndexOf gives -1, plus 1 is 0). A
            // URI ending in a slash gives an empty name.
            return path.Substring(path.LastIndexOf('/') + 1);
        }

        /// <summary>
        /// Runs synchronously on the caller's thread and waits up to 10 seconds for the response.
        /// Every outcome is reported as a balloon at control.
        /// </summary>
        public static void SendRequest(this Control control, string title, string uri, string successText, string failText, string errorText)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.Timeout = 10000;
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // Any status from 200 through 299 counts as success.
                    if ((int)response.StatusCode / 100 == 2)
                        MessageBalloon.ShowInfoBalloon(control, title, successText);
                    else
                        MessageBalloon.ShowInfoBalloon(control, title, failText);
                }
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse)
            {
                // The server answered with an HTTP error status, so the fail text is shown, not an
                // error.
                MessageBalloon.ShowInfoBalloon(control, title, failText);
            }
            catch (Exception ex)
            {
                // No HTTP answer at all, such as a timeout or a name that does not resolve, is
                // shown as an error with the exception's message.
                MessageBalloon.ShowErrorBalloon(control, title, errorText, ex);
            }
        }
    }
}
