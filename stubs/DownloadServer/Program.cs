// Stand-in for Microsoft's download server. Used as the HTTP proxy, it serves the files of a folder
// by their file name and answers 404 for any other. Usage: DownloadServer.exe FOLDER PORT
using System;
using System.IO;
using System.Net;

namespace DownloadServer
{
    class Program
    {
        static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + args[1] + "/");
            listener.Start();
            Console.WriteLine("Serving " + args[0] + " on port " + args[1]);
            while (true)
            {
                var context = listener.GetContext();
                var path = Path.Combine(args[0], Path.GetFileName(context.Request.Url.AbsolutePath));
                if (File.Exists(path))
                {
                    var bytes = File.ReadAllBytes(path);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }
    }
}
