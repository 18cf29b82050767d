// Stand-in for an IIS web share: serves a folder on a loopback port until it is stopped, files as they
// are and folders as IIS lists them: a [To Parent Directory] link below the root, then for each entry
// its date, time and size or <dir>, then its link, whose href is an absolute path.
//   dotnet run --project stubs/WebShare -- <folder> <port>
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Obrotro.VirtApp.Stubs.WebShare
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var root = Path.GetFullPath(args[0]);
            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format(CultureInfo.InvariantCulture, "http://127.0.0.1:{0}/", args[1]));
            listener.Start();
            Console.WriteLine("Serving {0} at {1}", root, listener.Prefixes.Single());

            while (true)
            {
                var context = listener.GetContext();
                using (var response = context.Response)
                {
                    var urlPath = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                    var localPath = Path.Combine(root, urlPath.TrimStart('/'));
                    byte[] content;
                    if (Directory.Exists(localPath))
                    {
                        content = Encoding.UTF8.GetBytes(List(context.Request.Url.Authority, urlPath.TrimEnd('/') + "/", new DirectoryInfo(localPath)));
                        response.ContentType = "text/html; charset=utf-8";
                    }
                    else if (File.Exists(localPath))
                    {
                        // Files are sent without a Content-Type header, unlike IIS, which sets one
                        // from its MIME map.
                        content = File.ReadAllBytes(localPath);
                    }
                    else
                    {
                        response.StatusCode = 404;
                        content = Array.Empty<byte>();
                    }

                    Console.WriteLine("{0} {1}", response.StatusCode, urlPath);
                    response.OutputStream.Write(content, 0, content.Length);
                }
            }
        }

        private static string List(string host, string urlPath, DirectoryInfo directory)
        {
            var listing = new StringBuilder();
            listing.AppendFormat("<html><head><title>{0} - {1}</title></head><body><H1>{0} - {1}</H1><hr>\r\n\r\n<pre>", host, WebUtility.HtmlEncode(urlPath));
            if (urlPath != "/")
            {
                listing.AppendFormat("<A HREF=\"{0}\">[To Parent Directory]</A><br><br>", urlPath.Substring(0, urlPath.TrimEnd('/').LastIndexOf('/') + 1));
            }

            foreach (var entry in directory.EnumerateFileSystemInfos().OrderBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase))
            {
                var size = entry is FileInfo file ? file.Length.ToString(CultureInfo.InvariantCulture) : "&lt;dir&gt;";
                var href = urlPath + Uri.EscapeDataString(entry.Name) + (entry is DirectoryInfo ? "/" : string.Empty);
                listing.AppendFormat(CultureInfo.InvariantCulture, "{0,10:M/d/yyyy} {0,8:h:mm tt} {1,12} <A HREF=\"{2}\">{3}</A><br>", entry.LastWriteTime, size, href, WebUtility.HtmlEncode(entry.Name));
            }

            return listing.Append("</pre><hr></body></html>").ToString();
        }
    }
}
