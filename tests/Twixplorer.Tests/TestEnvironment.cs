using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using WebStub;

namespace Twixplorer.Tests
{
    /// <summary>
    /// What every test needs before it touches the program: the registry key IconCache reads, a
    /// fresh copy of the sample store, the program's settings and filter loaded as Main loads them,
    /// and the balloons written to stderr captured.
    /// </summary>
    public static class TestEnvironment
    {
        public static readonly String RepoRoot = FindRepoRoot();
        private static readonly StringWriter balloons = new StringWriter();
        private static Boolean initialized;

        public static void Initialize()
        {
            if (initialized)
                return;
            initialized = true;

            String key = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".mono/registry/CurrentUser/control panel/desktop/windowmetrics");
            if (!File.Exists(Path.Combine(key, "values.xml")))
            {
                Directory.CreateDirectory(key);
                File.WriteAllText(Path.Combine(key, "values.xml"), "<values>\n<value name=\"Shell Icon Size\"\ntype=\"string\">32</value>\n</values>\n");
            }

            Console.SetError(TextWriter.Synchronized(balloons));
            ResetStore();
            typeof(Program).GetProperty("UserSettings").SetValue(null, ApplicationConfig.Load());
            Program.ReadFilter();
        }

        /// <summary>Points the Twitterizer stand-in at a new copy of the sample store; returns its path.</summary>
        public static String ResetStore()
        {
            String path = Path.Combine(Path.GetTempPath(), "twixplorer-tests-" + Guid.NewGuid().ToString("N") + ".xml");
            File.Copy(Path.Combine(RepoRoot, "stubs/sample/store.xml"), path);
            Environment.SetEnvironmentVariable("TWITTERIZER_STORE", path);
            return path;
        }

        public static String StorePath { get { return Environment.GetEnvironmentVariable("TWITTERIZER_STORE"); } }

        /// <summary>The sample account as the program loads it from Setting/Accounts.xml, with an empty cache.</summary>
        public static Account NewAccount()
        {
            Initialize();
            Account sample = Program.UserSettings.Accounts[0];
            return new Account(sample.AccessToken, sample.AccessTokenSecret, sample.UserId, sample.ScreenName)
            {
                Pixiv = sample.Pixiv,
                Tumblr = sample.Tumblr,
                ReadItLater = sample.ReadItLater
            };
        }

        /// <summary>Everything balloons said since the last call.</summary>
        public static String TakeBalloons()
        {
            lock (balloons)
            {
                String text = balloons.ToString();
                balloons.GetStringBuilder().Clear();
                return text;
            }
        }

        /// <summary>Pumps the UI message loop until the condition holds or the time is up.</summary>
        public static Boolean WaitUntil(Func<Boolean> condition, Int32 seconds = 10)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>Starts the stand-in web server on a free port over the given pages folder and routes http:// through it.</summary>
        public static WebStubServer StartWeb(String pagesRoot)
        {
            WebStubServer server = new WebStubServer(0, pagesRoot);
            server.Start();
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", server.Port);
            return server;
        }

        /// <summary>Writes a page for a URL into a pages folder, as the web stand-in looks it up.</summary>
        public static void WritePage(String pagesRoot, String uri, String content)
        {
            String path = WebStubServer.GetPagePath(pagesRoot, new Uri(uri));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        private static String FindRepoRoot()
        {
            String dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            while (!File.Exists(Path.Combine(dir, "stubs/sample/store.xml")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }
}
