// Stands in for the update server that UpdateServer.CommonFunctions reads over HTTP (the GitHub
// repository named by CommonFunctions.Repository): a plain file server for a folder. With the program's
// "update server" setting at http://127.0.0.1:PORT it asks for master/projects.txt, then for each
// project root listed there (e.g. http://127.0.0.1:PORT/JalnoNor) ROOT/Summary.txt and ROOT/Icon.png.
// A file that is not there is answered 404.
// Usage: UpdateServer [port (8090)] [folder (updates)]
using System;
using System.IO;
using System.Net;

namespace UpdateServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8090;
            Start(port, args.Length > 1 ? args[1] : "updates");
            Console.WriteLine("Update server stand-in on http://127.0.0.1:" + port + "/");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        /// <summary>
        /// Serves the files of folder at http://127.0.0.1:port/ on a background thread.
        /// </summary>
        public static HttpListener Start(int port, string folder)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            string root = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
            new System.Threading.Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return; // stopped
                    }
                    string file = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/')));
                    bool found = file.StartsWith(root) && File.Exists(file);
                    Console.WriteLine(context.Request.Url.AbsolutePath + (found ? "" : " -> 404"));
                    context.Response.StatusCode = found ? 200 : 404;
                    if (found) context.Response.OutputStream.Write(File.ReadAllBytes(file));
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }
    }
}
