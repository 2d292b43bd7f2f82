// Stand-in for the AlnoRex photo cloud web service (sign-up, log-in, tokens, account, media), which can't be had.
// Run: dotnet run --project stubs/CloudService -- PORT [TOKEN_LIFETIME_SECONDS]
// It listens on http://127.0.0.1:PORT/ only and keeps all its state in memory.
// Request dispatch: a route table. A file of its own adds routes with
//     static partial void AddMediaRoutes() { Add("POST", "/api/media", true, Upload); ... }
// A path ending in "/" matches by prefix (call.Rest holds the remainder); auth: true requires the bearer token
// ("Authorization: Bearer <access_token>" or the access_token parameter) and sets call.Account.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

public class Account
{
    public string Id, Name, Email, Password, Language;
    public DateTime Created, PlusExpiration;
}

public class Call
{
    public HttpListenerContext Context;
    public Account Account;
    public string Rest;
    public Dictionary<string, string> Params = new Dictionary<string, string>();

    public HttpListenerRequest Request { get { return Context.Request; } }

    public string Param(string name)
    {
        string value;
        return Params.TryGetValue(name, out value) ? value : null;
    }
}

public static partial class CloudService
{
    public static readonly object Sync = new object();
    public static int TokenLifetime = 3600;
    static readonly List<(string Method, string Path, bool Auth, Action<Call> Handler)> Routes = new List<(string, string, bool, Action<Call>)>();

    static partial void AddMediaRoutes();

    public static void Add(string method, string path, bool auth, Action<Call> handler)
    {
        Routes.Add((method, path, auth, handler));
    }

    public static void Main(string[] args)
    {
        if (args.Length > 1)
            TokenLifetime = int.Parse(args[1]);
        AddAccountRoutes();
        AddMediaRoutes();
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
        listener.Start();
        Console.WriteLine("CloudService listening on http://127.0.0.1:" + args[0] + "/");
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            Task.Run(() => Dispatch(context));
        }
    }

    static void Dispatch(HttpListenerContext context)
    {
        var call = new Call { Context = context };
        try
        {
            string path = context.Request.Url.AbsolutePath;
            var route = Routes.Find(r => r.Method == context.Request.HttpMethod && r.Path == path);
            if (route.Handler == null)
                route = Routes.Find(r => r.Method == context.Request.HttpMethod && r.Path.EndsWith("/") && path.StartsWith(r.Path));
            if (route.Handler == null)
            {
                Reply(call, 404, Error("not_found", path));
                return;
            }
            call.Rest = Uri.UnescapeDataString(path.Substring(route.Path.Length));
            ReadParams(call);
            if (route.Auth)
            {
                string header = context.Request.Headers["Authorization"];
                string token = header != null && header.StartsWith("Bearer ") ? header.Substring(7) : call.Param("access_token");
                call.Account = FindAccountByToken(token);
                if (call.Account == null)
                {
                    Reply(call, 401, Error("invalid_token", "missing, unknown or expired access token"));
                    return;
                }
            }
            route.Handler(call);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
            try { Reply(call, 500, Error("server_error", e.Message)); } catch { }
        }
        finally
        {
            try { context.Response.Close(); } catch { }
        }
    }

    // Query string, then a form or JSON body; other bodies (uploads) are left unread in call.Request.InputStream.
    static void ReadParams(Call call)
    {
        var query = System.Web.HttpUtility.ParseQueryString(call.Request.Url.Query);
        foreach (string key in query.AllKeys)
            if (key != null) call.Params[key] = query[key];
        string type = call.Request.ContentType ?? "";
        if (!call.Request.HasEntityBody || !(type.StartsWith("application/x-www-form-urlencoded") || type.StartsWith("application/json")))
            return;
        string body = new StreamReader(call.Request.InputStream, Encoding.UTF8).ReadToEnd();
        if (type.StartsWith("application/json"))
        {
            using (JsonDocument doc = JsonDocument.Parse(body))
                foreach (JsonProperty p in doc.RootElement.EnumerateObject())
                    call.Params[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.GetRawText();
            return;
        }
        var form = System.Web.HttpUtility.ParseQueryString(body);
        foreach (string key in form.AllKeys)
            if (key != null) call.Params[key] = form[key];
    }

    public static object Error(string error, string description)
    {
        return new { error = error, error_description = description };
    }

    public static void Reply(Call call, int status, object json)
    {
        ReplyBytes(call, status, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(json)), "application/json; charset=utf-8");
    }

    public static void ReplyBytes(Call call, int status, byte[] data, string contentType)
    {
        call.Context.Response.StatusCode = status;
        call.Context.Response.ContentType = contentType;
        call.Context.Response.ContentLength64 = data.Length;
        call.Context.Response.OutputStream.Write(data, 0, data.Length);
    }
}
