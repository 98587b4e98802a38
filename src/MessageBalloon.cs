/*
 * Routes notices to a balloon tooltip at a control or list item, or to the tray icon's balloon,
 * and echoes each notice to standard error. Every overload ends in ShowBalloon, which picks the
 * target and posts the display to the UI thread. A shared ToolTip draws the balloons inside
 * windows.
 */
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Twixplorer
{
    /// <summary>
    /// バルーン通知。対象がAccountまたはnullならタスクトレイ、Controlならそのコントロール、
    /// ListViewItemならリスト上のその項目に表示する。どのスレッドから呼んでもよい（UIスレッドへBeginInvokeする）
    /// </summary>
    public static class MessageBalloon
    {
        /// <summary>
        /// One instance for all windows, created on first use on the UI thread; each new balloon
        /// replaces the previous one.
        /// </summary>
        private static ToolTip toolTip;

        public static MainTaskTrayIcon TaskTray { get; set; }

        public static void ShowInfoBalloon(String title, String text)
        {
            ShowBalloon(null, title, text, ToolTipIcon.Info);
        }

        public static void ShowInfoBalloon(Object target, String title, String text)
        {
            ShowBalloon(target, title, text, ToolTipIcon.Info);
        }

        public static void ShowErrorBalloon(Account account, String text)
        {
            ShowBalloon(account, "エラー", text, ToolTipIcon.Error);
        }

        public static void ShowErrorBalloon(Account account, String text, Exception ex)
        {
            ShowErrorBalloon(account, "エラー", text, ex);
        }

        public static void ShowErrorBalloon(Object target, String title, String text)
        {
            ShowBalloon(target, title, text, ToolTipIcon.Error);
        }

        public static void ShowErrorBalloon(Object target, String title, String text, String detail)
        {
            // A non-empty detail goes on its own line under the text.
            ShowBalloon(target, title, String.IsNullOrEmpty(detail) ? text : text + "\r\n" + detail, ToolTipIcon.Error);
        }

        public static void ShowErrorBalloon(Object target, String title, String text, Exception ex)
        {
            ShowErrorBalloon(target, title, text, ex == null ? null : ex.Message);
        }

        public static void ShowBalloon(Object target, String title, String text, ToolTipIcon icon)
        {
            title = String.IsNullOrEmpty(title) ? "Twixplorer" : title;
            // NotifyIcon.ShowBalloonTip rejects empty text, so a single space stands in.
            text = String.IsNullOrEmpty(text) ? " " : text;
            // Logs one line: each line break, with the whitespace around it, becomes one space, so
            // "A\r\n  B" is written as "A B".
            Console.Error.WriteLine(Regex.Replace(title + ": " + text, @"\s*[\r\n]+\s*", " "));

            // Uses 3000 ms when the settings are not loaded yet.
            Int32 timeout = Program.UserSettings == null ? 3000 : Program.UserSettings.BalloonAutoCloseDelay;
            ListViewItem item = target as ListViewItem;
            Control control = item != null ? item.ListView : target as Control;
            if (control != null && control.IsHandleCreated && !control.IsDisposed)
            {
                try
                {
                    // BeginInvoke can still throw if the handle goes away after the check. The
                    // balloon then falls back to the tray.
                    control.BeginInvoke((Action)(() => ShowToolTip(control, item, title, text, icon, timeout)));
                    return;
                }
                catch (InvalidOperationException)
                {
                }
            }

            MainTaskTrayIcon taskTray = TaskTray;
            if (taskTray != null && taskTray.NotifyIcon != null)
                taskTray.BeginInvoke(() => taskTray.NotifyIcon.ShowBalloonTip(timeout, title, text, icon));
        }

        private static void ShowToolTip(Control control, ListViewItem item, String title, String text, ToolTipIcon icon, Int32 timeout)
        {
            // Skipped if the window closed, or the item left its list, while the call waited.
            if (control.IsDisposed || (item != null && item.ListView != control))
                return;

            Rectangle bounds = item != null ? item.Bounds : control.ClientRectangle;
            if (toolTip == null)
                toolTip = new ToolTip() { IsBalloon = true };
            toolTip.ToolTipTitle = title;
            toolTip.ToolTipIcon = icon;
            // Points at the centre of the item or control: bounds at (10, 20) sized 100 by 16 give
            // (60, 28).
            toolTip.Show(text, control, bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2, timeout);
        }
    }
}
