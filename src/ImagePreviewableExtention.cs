using System;

namespace Twixplorer
{
    public static class ImagePreviewableExtention
    {
        public static void SaveImage(this ImagePreviewable self, Account account, object ballonTarget, Int32 page, Boolean autoSave)
        {
            SaveImage(ballonTarget, "保存", autoSave,
                () => Utils.Network.SaveImage(account, self.ImageLocations[page], self.FileNames[page], self.ScreenName, autoSave));
        }

        public static void SaveAllImages(this ImagePreviewable self, Account account, object ballonTarget, Boolean autoSave)
        {
            SaveImage(ballonTarget, "一括保存", autoSave,
                () => Utils.Network.SaveMiltipleImage(account, self.ImageLocations, self.FileNames, self.ScreenName, autoSave));
        }

        private static void SaveImage(object ballonTarget, String commandName, Boolean autoSave, Func<Boolean?> saveImage)
        {
            Boolean? result = saveImage();
            if (result == null)
                return;

            if (result == true)
            {
                if (autoSave)
                    MessageBalloon.ShowInfoBalloon(ballonTarget, "画像", String.Format("自動{0}しました\r\n\r\n保存先：{1}", commandName, Program.UserSettings.FileSaveDirectory));
                else
                    MessageBalloon.ShowInfoBalloon(ballonTarget, "画像", String.Format("{0}しました", commandName));
            }
            else
                MessageBalloon.ShowInfoBalloon(ballonTarget, "画像", String.Format("{0}に失敗しました", commandName));
        }
    }
}
