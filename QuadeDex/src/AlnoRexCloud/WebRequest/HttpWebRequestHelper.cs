using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace AlnoRexCloud.WebRequest
{
    public class HttpWebRequestHelper
    {
        // Sends the request and returns the response text. Get puts the parameters in the query string, Post sends
        // the body as JSON when there is one, else the parameters as a form. An HTTP error status throws WebException.
        public string Execute(string url, IDictionary<string, string> parameters, RequestType requestType, object body)
        {
            string query = parameters == null ? string.Empty : string.Join("&", parameters.Select(item => System.Uri.EscapeDataString(item.Key) + "=" + System.Uri.EscapeDataString(item.Value ?? string.Empty)));
            if (requestType == RequestType.Get && query.Length > 0)
            {
                url += (url.Contains("?") ? "&" : "?") + query;
            }

            HttpWebRequest request = (HttpWebRequest)System.Net.WebRequest.Create(url);
            request.Method = requestType == RequestType.Get ? "GET" : "POST";
            if (requestType == RequestType.Post)
            {
                byte[] content = Encoding.UTF8.GetBytes(body == null ? query : JSON.stringify(body));
                request.ContentType = body == null ? "application/x-www-form-urlencoded" : "application/json; charset=utf-8";
                request.ContentLength = content.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(content, 0, content.Length);
                }
            }

            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
