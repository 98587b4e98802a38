/*
 * Describes an image preview source: the tweet it came from, its image locations and file names,
 * the service, identifying and caption text, and actions to list or save the images for an
 * account.
 */
namespace Twixplorer
{
    using System;
    using System.Collections.Generic;
    public interface ImagePreviewable
    {
        // needed when tweet is deleted.
        TweetWrapper Tweet { get; }
        IList<string> ImageLocations { get; }
        IList<string> FileNames { get; }
        PreviewPanel.ServiceEnum Service { get; }

        object Id { get; }
        string ScreenName { get; }
        string Caption { get; }
        string Title { get; }
        string Uri { get; }

        bool HasShowImageList { get; }

        void ShowImageList(Account account);
        void SaveImage(Account account, object balloonTarget, int page, bool autoSave);
        void SaveAllImages(Account account, object balloonTarget, bool autoSave);
    }
}
