/*
 * Lists and downloads media from a camera reachable over HTTP at a fixed host and port.
 * GetFileList sends a GET for the media list and passes the JSON text to Parse. Parse walks each
 * directory object through ParseItem, and file records carrying a "b" key are expanded by
 * ParseGroupItem into one entry per index. DownloadFileEntry builds a URL from an entry's
 * Destination and FileName and streams it into the file named by SpoolName. The copy only runs
 * while bRunning is true, so callers must set it before a download.
 */
using Logger;
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace QuadeDex.CameraWifi
{
    /// <summary>
    /// Result of parsing the media list: the id the camera reports and a flat list of file entries
    /// from every directory.
    /// </summary>
    public class GoProData
    {
        public string id { get; set; }
        public List<GoProFileEntry> media { get; private set; }

        public GoProData()
        {
            // media starts empty so Parse can AddRange into it, and its setter is private, so
            // callers fill this list rather than replace it.
            media = new List<GoProFileEntry>();
        }
    }

    /// <summary>
    /// One downloadable file; bGroup marks an entry expanded from a grouped range, which
    /// DownloadFileEntry counts as finished without comparing its byte total to Size.
    /// </summary>
    public class GoProFileEntry
    {
        public string FileName { get; set; }
        public Int64 Size { get; set; }
        public Int64 TimeStamp { get; set; }
        /// <summary>
        /// Local path that DownloadFileEntry creates, overwriting any existing file, and writes the
        /// download into.
        /// </summary>
        public string SpoolName { get; set; }

        public string Destination { get; set; } //ex: 100GOPRO or 101GOPRO

        public bool bGroup { get; set; }

        public GoProFileEntry()
        {
           bGroup = false;
        }
    }

    public class GoProCameraWrapper
    {
        static string IPAddress = "10.5.5.9";
        static string Port = ":8080";

        /// <summary>
        /// Static initializers run in declaration order, so Host must stay above the URLs built
        /// from it or they would be built from a null Host.
        /// </summary>
        static string Host = "http://" + IPAddress + Port;

        static string ListMediaUrl = Host + "/gp/gpMediaList";
        static string DownloadUrl = Host + "/videos/DCIM/";

        static AlnoRexCloud.WebRequest.HttpWebRequestHelper mHttpWebRequestHelper = new AlnoRexCloud.WebRequest.HttpWebRequestHelper();
        /// <summary>
        /// The read loop checks this before each chunk; clearing it mid-transfer ends the copy with
        /// isFinish false, so no completion callback fires.
        /// </summary>
        public bool bRunning { get; set; }

        /// <summary>
        /// No exception handling here, so a failed request or unparseable reply propagates to the
        /// caller.
        /// </summary>
        public List<GoProFileEntry> GetFileList()
        {
            IDictionary<string, string> parameters = new Dictionary<string, string>();

            var response = mHttpWebRequestHelper.Execute(ListMediaUrl, parameters, AlnoRexCloud.WebRequest.RequestType.Get, null);
            var gopro = Parse(response);

            Logger.LogHelper.Instance.LogDebug(response);
            return gopro.media;

        }

        /// <summary>
        /// Calls back with (Size, bytes so far, 0) after every read, including the final
        /// zero-length one. Exceptions are logged and swallowed, so callers learn of failure only
        /// by the absence of the status-1 call.
        /// </summary>
        public void DownloadFileEntry(GoProFileEntry fileEntry, WifiCameraWrapper.DownloadCallbackDelegate callback)
        {
            bool isFinish = false;
            try
            {
                System.Net.WebClient webClient = new System.Net.WebClient();
                // Example: Destination "100GOPRO" and FileName "A0001.MP4" give DownloadUrl +
                // "100GOPRO/A0001.MP4".
                string url = string.Format("{0}/{1}", DownloadUrl + fileEntry.Destination, fileEntry.FileName);

                Logger.LogHelper.Instance.LogDebug("download file " + url);

                using (var fs = new System.IO.FileStream(fileEntry.SpoolName, System.IO.FileMode.Create))
                {
                    byte[] buffer = new byte[4096];
                    uint total = 0;

                    using (var stream = webClient.OpenRead(url))
                    {
                        while (bRunning)
                        {
                            int count = stream.Read(buffer, 0, buffer.Length);
                            fs.Write(buffer, 0, count);
                           
                            total += (uint)count;

                            // Progress uses uint, so Size and the running total are narrowed from
                            // Int64 for the callback.
                            callback((uint)fileEntry.Size, total, 0);

                            // A zero-byte read marks end of stream; a non-group entry whose total
                            // differs from Size leaves isFinish false.
                            if(0 == count)
                            {
                                if (total == fileEntry.Size || fileEntry.bGroup)
                                {
                                    isFinish = true;
                                }
                                
                                break;
                            }
                        }
                    }                    
                }              
            }
            catch (Exception ex)
            {
                Logger.LogHelper.Instance.LogError(ex.ToString());               
            }

            //set file in the list
            if(isFinish)
            {
                // Status 1 reports completion, with received set to Size rather than the counted
                // total.
                callback((uint)fileEntry.Size, (uint)fileEntry.Size, 1);                
            }     
        }

        /// <summary>
        /// Expects a root object with "id" and a "media" array; each media element's files are
        /// appended to data.media in array order.
        /// </summary>
        GoProData Parse(string dataStr)
        {
            GoProData data = new GoProData();
            using (var jsonReader = new Newtonsoft.Json.JsonTextReader(new System.IO.StringReader(dataStr)))
            {
                var rootObject = Newtonsoft.Json.Linq.JObject.Load(jsonReader);
                data.id = rootObject["id"].Value<string>();

                foreach (Newtonsoft.Json.Linq.JObject aMedia in rootObject["media"])
                {
                   var items =  ParseItem(aMedia);
                   data.media.AddRange(items);
                }
            }

            return data;;
        }

        /// <summary>
        /// Reads the directory name from "d" and file records from "fs". Records with "b" are group
        /// ranges; others become single entries whose n, s and mod are copied only when present, so
        /// absent keys leave null or 0.
        /// </summary>
        List<GoProFileEntry> ParseItem(Newtonsoft.Json.Linq.JToken mediaData)
        {
            List<GoProFileEntry> fileEntries = new List<GoProFileEntry>();
            string destination = mediaData["d"].Value<string>();
            foreach (Newtonsoft.Json.Linq.JObject aFile in mediaData["fs"])
            {
                if (null != aFile["b"])
                {
                    fileEntries.AddRange(ParseGroupItem(aFile, destination));
                }
                else
                {
                    GoProFileEntry entry = new GoProFileEntry();
                    entry.Destination = destination;

                    if (null != aFile["n"])
                    {
                        entry.FileName = aFile["n"].Value<string>();
                    }
                    if (null != aFile["s"])
                    {
                        entry.Size = aFile["s"].Value<Int64>();
                    }
                    if (null != aFile["mod"])
                    {
                        entry.TimeStamp = aFile["mod"].Value<Int64>();
                    }
                
                    fileEntries.Add(entry);
                }
               
            }

                return fileEntries;
        }

        /// <summary>
        /// Splits a numbered name into prefix, four-digit index and extension. Example:
        /// "ABC0005.JPG" gives Extension "JPG", Start 5 and Header "ABC". A name lacking a dot
        /// preceded by four digits makes Substring or Convert throw.
        /// </summary>
        class GroupInfo
        {
            public int Start;
            public const int IndexLength = 4;
            public string Header;
            public string Extension = string.Empty;

            public GroupInfo(string fileName)
            {
                int dotIndex = fileName.LastIndexOf(".");
                Extension = fileName.Substring(dotIndex + 1);
                dotIndex -= IndexLength;
                Start = Convert.ToInt32(fileName.Substring(dotIndex, IndexLength));
                Header = fileName.Substring(0, dotIndex);
            }
        }

        /// <summary>
        /// Expands a group record into one entry per index from b to l inclusive, rebuilding each
        /// name from the header, the index padded to four digits and the extension. Example: n
        /// "ABC0005.JPG", b 5, l 7 gives ABC0005.JPG, ABC0006.JPG and ABC0007.JPG; l below b gives
        /// none. Every entry shares the record's s and mod and is flagged bGroup.
        /// </summary>
        List<GoProFileEntry> ParseGroupItem(Newtonsoft.Json.Linq.JObject token, string destination)
        {
            List<GoProFileEntry> fileEntries = new List<GoProFileEntry>();
            int start = token["b"].Value<int>();
            int end = token["l"].Value<int>();
            Int64 fileSize = token["s"].Value<Int64>();
            string fileName = token["n"].Value<string>();
            Int64 timeStamp =  token["mod"].Value<Int64>();

            GroupInfo groupInfo = new GroupInfo(fileName);             

            for (int i = start; i <= end; i++)
            {
                GoProFileEntry entry = new GoProFileEntry();
                entry.Destination = destination;
                entry.FileName = string.Format("{0}{1:D4}.{2}", groupInfo.Header, i, groupInfo.Extension);
                entry.TimeStamp = timeStamp;
                entry.bGroup = true;
                entry.Size = fileSize;
             
                fileEntries.Add(entry);
            }

            return fileEntries;
        }

    }
}
