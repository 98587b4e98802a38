/*
 * Holds two shared image lists of 16-pixel and shell-sized icons, filled once by the static
 * constructor. The constructor adds system icons taken from Windows DLLs, each with a variant that
 * has the overlay mark drawn on it. User profile pictures are downloaded into a cache directory on
 * disk. They are added to both lists under a key built from the screen name and a hash of the
 * image URL. Callers use the returned key to index either list.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using Twitterizer;

namespace Twixplorer {
  internal static class IconCache {
    [DllImport("shell32.dll", EntryPoint = "ExtractIconEx")]
    extern static private int ExtractIconEx(string file, int index, out IntPtr largeIconHandle, out IntPtr smallIconHandle, int icons);

    [DllImport("User32.dll", EntryPoint = "DestroyIcon")]
    extern static private bool DestroyIcon(IntPtr hIcon);

    /// <summary>
    /// Every image added here is scaled to 16x16 at 32-bit color.
    /// </summary>
    public static ImageList SmallIcons { get; private set; }
    /// <summary>
    /// The size is set in InitializeSystemIcons from the user's shell icon size, so it follows the
    /// desktop setting.
    /// </summary>
    public static ImageList LargeIcons { get; private set; }

    public const string TextIcon = "TextIcon";
    public const string TextShortcutIcon = "TextShortcutIcon";
    public const string PictIcon = "PictIcon";
    public const string PictShortcutIcon = "PictShortcutIcon";
    public const string InternetIcon = "InternetIcon";
    public const string InternetShortcutIcon = "InternetShortcutIcon";
    public const string ReblogIcon = "ReblogIcon";
    public const string ReblogShortcutIcon = "ReblogShortcutIcon";
    public const string FolderIcon = "FolderIcon";
    public const string FolderShortcutIcon = "FolderShortcutIcon";
    public const string PictFolderIcon = "PictFolderIcon";
    public const string PictFolderShortcutIcon = "PictFolderShortcutIcon";
    public const string UserGroupIcon = "UserGroupIcon";

    static IconCache() {
      SmallIcons = new ImageList();
      SmallIcons.ColorDepth = ColorDepth.Depth32Bit;
      SmallIcons.ImageSize = new Size(16, 16);

      LargeIcons = new ImageList();
      LargeIcons.ColorDepth = ColorDepth.Depth32Bit;

      // The system icons are loaded before any profile icon can be requested, because the static
      // constructor runs first.
      InitializeSystemIcons();

      Directory.CreateDirectory(Program.GetAbsolutePath("caches"));
    }

    private static void InitializeSystemIcons() {
      var metricsKey = Registry.CurrentUser.OpenSubKey("Control Panel\\Desktop\\WindowMetrics");
      // If the setting is absent, the default of 32 is used.
      var iconSize = Convert.ToInt32(metricsKey.GetValue("Shell Icon Size", 32));
      LargeIcons.ImageSize = new Size(iconSize, iconSize);

      // The overlay mark is extracted once as a small/large pair and drawn onto every shortcut
      // variant below.
      var shortcutMarks = ExtractIcon(shell32, shell32ShortcutMarkIndex);
      AddIcons(TextIcon, shell32, shell32TxtIndex, TextShortcutIcon, shortcutMarks);
      AddIcons(ReblogIcon, shell32, shell32PageCopyIndex, ReblogShortcutIcon, shortcutMarks);
      AddIcons(PictIcon, PictureViewer, PictureViewerIndex, PictShortcutIcon, shortcutMarks);
      AddIcons(FolderIcon, shell32, shell32FolderIndex, FolderShortcutIcon, shortcutMarks); 
      AddIcons(InternetIcon, Path.Combine(Environment.SystemDirectory, "url.dll"), 0, InternetShortcutIcon, shortcutMarks);
      AddIcons(PictFolderIcon, shell32, shell32PictFolderIndex, PictFolderShortcutIcon, shortcutMarks);
      // The user-group icon has only a plain entry and no shortcut variant.
      AddIcons(UserGroupIcon, shell32, shell32UserGroupIndex);
    }

    /// <summary>
    /// The array order is fixed: index 0 goes to the small list and index 1 to the large list,
    /// matching ExtractIcon's return.
    /// </summary>
    private static void AddIcons(string key, Image[] icons) {
      SmallIcons.Images.Add(key, icons[0]);
      LargeIcons.Images.Add(key, icons[1]);
    }

    private static void AddIcons(string key, string file, int index) {
      var icons = ExtractIcon(file, index);
      AddIcons(key, icons);
    }

    private static void AddIcons(string key, string file, int index, string shortcutKey, Image[] shortcutMarks) {
      var icons = ExtractIcon(file, index);
      AddIcons(key, icons);

      var shortcutImages = CreateShortcutImages(icons, shortcutMarks);
      AddIcons(shortcutKey, shortcutImages);
    }

    /// <summary>
    /// Each size is copied into a new Bitmap, and the matching overlay is drawn at the top-left
    /// corner. This leaves the original images in the plain entries unchanged.
    /// </summary>
    private static Image[] CreateShortcutImages(Image[] originalIcons, Image[] shortcutIcons) {
      var icons = new Image[2];

      for (int i = 0; i < 2; i++) {
        icons[i] = new Bitmap(originalIcons[i]);
        using (Graphics g = Graphics.FromImage(icons[i])) {
          g.DrawImage(shortcutIcons[i], 0, 0);
        }
      }

      return icons;
    }

    /// <summary>
    /// One icon is extracted at both sizes. Each handle is cloned into a managed Icon before the
    /// native handles are destroyed, so the returned bitmaps outlive the handles.
    /// </summary>
    private static Image[] ExtractIcon(string file, int index) {
      IntPtr largeIconHandle, smallIconHandle;

      ExtractIconEx(file, index, out largeIconHandle, out smallIconHandle, 1);

      var largeIcon = (Icon)Icon.FromHandle(largeIconHandle).Clone();
      var smallIcon = (Icon)Icon.FromHandle(smallIconHandle).Clone();

      DestroyIcon(largeIconHandle);
      DestroyIcon(smallIconHandle);

      return new[] { smallIcon.ToBitmap(), largeIcon.ToBitmap() };
    }
    
    private static readonly string shell32 = Path.Combine(Environment.SystemDirectory, "Shell32.dll");
    private const int shell32TxtIndex = 70;
    private const int shell32ShortcutMarkIndex = 29;
    private const int shell32PageCopyIndex = 72;
    private const int shell32FolderIndex = 3;
    private const int shell32PictFolderIndex = 127;
    private const int shell32UserGroupIndex = 111;

    private static readonly string PictureViewer = Path.Combine(Environment.SystemDirectory, "shimgvw.dll");
    private const int PictureViewerIndex = 3;

    /// <summary>
    /// The public entry reuses a cached entry when one exists. Otherwise it downloads or loads the
    /// picture, and returns the key or null.
    /// </summary>
    public static string GetIconKey(TwitterUser user) {
      return GetIconKey(user.ScreenName, user.ProfileImageLocation, false);
    }

    private static string GetIconKey(string screenName, string profileImageLocation, bool forceUpdate) {
      string key = CreateIconKey(screenName, profileImageLocation);
      if (string.IsNullOrEmpty(key)) return null;
      // When the key is already in the lists, the method returns at once without touching the
      // disk.
      if (!forceUpdate && SmallIcons.Images.ContainsKey(key)) return key;

      // The cache file path is caches/<screenName>/<hash>, so each user gets a subdirectory that
      // must exist before the download.
      string file = Program.GetAbsolutePath("caches/" + key);

      Directory.CreateDirectory(Path.GetDirectoryName(file));

      if (forceUpdate) {
        File.Delete(file);
      }
      if (!File.Exists(file)) {
        var wc = new WebClient();
        try {
          wc.DownloadFile(profileImageLocation, file);
        }
        catch (Exception) {
          // When the download fails, the key is still returned, and the image lists are left
          // unchanged.
          return key;
        }
      }

      Image img;
      try {
        using (var fileImage = Image.FromFile(file)) img = new Bitmap(fileImage);
      }
      catch (Exception) {
        File.Delete(file);
        return key;
      }
      try {
        // Removing before adding lets a forced update replace an existing entry. The same image
        // goes into both lists, each scaling it to its own size.
        SmallIcons.Images.RemoveByKey(key);
        SmallIcons.Images.Add(key, img);
        LargeIcons.Images.RemoveByKey(key);
        LargeIcons.Images.Add(key, img);
      }
      catch (InvalidOperationException) {
        // If adding to a list throws InvalidOperationException, null is returned instead of the
        // key.
        return null;
      }
      return key;
    }

    /// <summary>
    /// The key is the screen name, a slash, and 64 lowercase hex characters of the SHA-256 of the
    /// URL's ASCII bytes. For example, "alice/" is followed by 64 hex characters. A changed picture
    /// URL gives a new key and a new cache file.
    /// </summary>
    private static string CreateIconKey(string screenName, string profileImageLocation) {
      // With no image URL there is no key, so callers get null.
      if (string.IsNullOrEmpty(profileImageLocation)) return null;
      var sha256 = SHA256.Create();
      byte[] hash = sha256.ComputeHash(Encoding.ASCII.GetBytes(profileImageLocation));
      string name = BitConverter.ToString(hash).Replace("-", "").ToLower();
      return screenName + "/" + name;
    }
  }
}
