/*
 * Saves one or all preview images of an item through Utils.Network and reports the outcome in an
 * info balloon; both public methods pass their save call to the private helper with a command name
 * for the message.
 */
using System;

namespace Twixplorer
{
    public static class ImagePreviewableExtention
    {
        /// <summary>
        /// page indexes ImageLocations and FileNames in parallel.
        /// </summary>
        public static void SaveImage(this ImagePreviewable self, Account account, object balloonTarget, Int32 page, Boolean autoSave)
        {
            SaveImage(balloonTarget, "保存", autoSave,
                () => Utils.Network.SaveImage(account, self.ImageLocations[page], self.FileNames[page], self.ScreenName, autoSave));
        }

        public static void SaveAllImages(this ImagePreviewable self, Account account, object balloonTarget, Boolean autoSave)
        {
            SaveImage(balloonTarget, "一括保存", autoSave,
                () => Utils.Network.SaveMultipleImage(account, self.ImageLocations, self.FileNames, self.ScreenName, autoSave));
        }

        /// <summary>
        /// A null result shows no balloon; true shows success, naming the save directory when
        /// autoSave is set; false shows failure.
        /// </summary>
        private static void SaveImage(object balloonTarget, String commandName, Boolean autoSave, Func<Boolean?> saveImage)
        {
            Boolean? result = saveImage();
            if (result == null)
                return;

            if (result == true)
            {
                if (autoSave)
                    MessageBalloon.ShowInfoBalloon(balloonTarget, "画像", String.Format("自動{0}しました\r\n\r\n保存先：{1}", commandName, Program.UserSettings.FileSaveDirectory));
                else
                    MessageBalloon.ShowInfoBalloon(balloonTarget, "画像", String.Format("{0}しました", commandName));
            }
            else
                MessageBalloon.ShowInfoBalloon(balloonTarget, "画像", String.Format("{0}に失敗しました", commandName));
        }
    }
}
