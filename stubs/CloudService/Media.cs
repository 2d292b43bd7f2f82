// Stand-in for the AlnoRex cloud's media service: it receives the files the program uploads, lists an account's
// media and sends one back. Files are kept in memory; a medium is answered as the client's UploadResponseData:
// {"id","name","date_time_taken","media"}, where media is the medium's download path with signature=<SHA-1 of the file>.
//   POST /api/media?name=<file name>   (auth) body = the file's bytes -> 201 the medium
//   GET  /api/media                    (auth) -> 200 [the account's media, oldest first]
//   GET  /api/media/<id>               (auth) -> 200 the file's bytes, 404 if not the account's
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

public static partial class CloudService
{
    class Medium
    {
        public string Id, AccountId, Name, DateTimeTaken, Signature;
        public byte[] Data;
    }

    static readonly List<Medium> Media = new List<Medium>();

    static partial void AddMediaRoutes()
    {
        Add("POST", "/api/media", true, UploadMedium);
        Add("GET", "/api/media", true, c => { lock (Sync) Reply(c, 200, Media.FindAll(m => m.AccountId == c.Account.Id).ConvertAll(Describe)); });
        Add("GET", "/api/media/", true, DownloadMedium);
    }

    static object Describe(Medium medium)
    {
        return new { id = medium.Id, name = medium.Name, date_time_taken = medium.DateTimeTaken, media = "/api/media/" + medium.Id + "?signature=" + medium.Signature };
    }

    static void UploadMedium(Call call)
    {
        string name = Path.GetFileName(call.Param("name") ?? "");
        if (name.Length == 0)
        {
            Reply(call, 400, Error("invalid_request", "name is required"));
            return;
        }
        var body = new MemoryStream();
        call.Request.InputStream.CopyTo(body);
        var medium = new Medium { AccountId = call.Account.Id, Name = name, Data = body.ToArray() };
        medium.Signature = Convert.ToHexString(SHA1.HashData(medium.Data)).ToLowerInvariant();
        medium.DateTimeTaken = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        lock (Sync)
        {
            medium.Id = (Media.Count + 1).ToString();
            Media.Add(medium);
        }
        Reply(call, 201, Describe(medium));
    }

    static void DownloadMedium(Call call)
    {
        Medium medium;
        lock (Sync)
            medium = Media.Find(m => m.Id == call.Rest && m.AccountId == call.Account.Id);
        if (medium == null)
            Reply(call, 404, Error("not_found", call.Rest));
        else
            ReplyBytes(call, 200, medium.Data, "application/octet-stream");
    }
}
