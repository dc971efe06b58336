// Stand-in for the product's update service asked by UpdateRequestor: it serves the update lists of a folder
// (platform.xml, <AppId>.xml: <Updates><SoftwareVersionDescription>...) by GET <prefix><file name> (404 if absent)
// and appends each POST <prefix>statistic body to statistic.log in that folder.
//   mono UpdateService.exe <folder> http://localhost:8091/updates/
using System;
using System.IO;
using System.Net;
using System.Text;

namespace UpdateService
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: mono UpdateService.exe <folder> http://localhost:8091/updates/");
                return 2;
            }
            string folder = Path.GetFullPath(args[0]);
            string prefix = args[1].EndsWith("/") ? args[1] : args[1] + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Serving " + folder + " at " + prefix);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Serve(context, folder, new Uri(prefix).AbsolutePath);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private static void Serve(HttpListenerContext context, string folder, string basePath)
        {
            string name = context.Request.Url.AbsolutePath.Substring(basePath.Length);
            if (context.Request.HttpMethod == "POST" && name == "statistic")
            {
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    File.AppendAllText(Path.Combine(folder, "statistic.log"), DateTime.Now.ToString("s") + " " + reader.ReadToEnd() + Environment.NewLine);
                return;
            }
            string file = Path.Combine(folder, Path.GetFileName(name));
            if (context.Request.HttpMethod != "GET" || name.Contains("/") || !File.Exists(file))
            {
                context.Response.StatusCode = 404;
                return;
            }
            byte[] data = File.ReadAllBytes(file);
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.OutputStream.Write(data, 0, data.Length);
        }
    }
}
