// Stand-in for the update service, which can't be had here. It serves the files of one folder over HTTP on
// loopback: the update manifest (the BuildData XML of QuadeDex/src/Data/BuildData.cs, for example
// update.xml) and the installer it names.
// Usage: dotnet UpdateService.dll PORT FOLDER   (then set UpdateHost to http://127.0.0.1:PORT/update.xml)
using System;
using System.IO;
using System.Net;

HttpListener listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
string folder = Path.GetFullPath(args[1]);
listener.Start();
Console.WriteLine("Update service on port " + args[0] + " serving " + folder);
while (true)
{
    HttpListenerContext context = listener.GetContext();
    string path = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/'))));
    if (path.StartsWith(folder + Path.DirectorySeparatorChar) && File.Exists(path))
    {
        byte[] body = File.ReadAllBytes(path);
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body, 0, body.Length);
    }
    else
    {
        context.Response.StatusCode = 404;
    }
    context.Response.Close();
}
