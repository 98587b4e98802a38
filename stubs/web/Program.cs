/*
 * Starts the stand-in web server (see WebStubServer.cs):
 *   mono WebStub.exe [PORT [PAGES]]
 * PORT: first argument, else WEBSTUB_PORT, else 8089. PAGES: second argument, else WEBSTUB_PAGES,
 * else the "pages" folder nearest above the exe (stubs/web/pages).
 */
using System;
using System.IO;
using System.Threading;

namespace WebStub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = int.Parse(args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("WEBSTUB_PORT") ?? "8089");
            string root = args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("WEBSTUB_PAGES") ?? FindPages();
            var server = new WebStubServer(port, root);
            server.Start();
            Console.WriteLine("WebStub on 127.0.0.1:{0}, pages: {1}", server.Port, server.Root);
            Thread.Sleep(Timeout.Infinite);
        }

        private static string FindPages()
        {
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                if (Directory.Exists(Path.Combine(dir.FullName, "pages")))
                    return Path.Combine(dir.FullName, "pages");
            }
            return "pages";
        }
    }
}
