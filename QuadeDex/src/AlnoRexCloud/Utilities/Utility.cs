using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;

namespace AlnoRexCloud.Utilities
{
    public static class Utility
    {
        private static readonly string[] cVideoExtensions = { ".mov", ".mp4", ".m4v", ".avi", ".mts", ".m2ts", ".3gp", ".mpg", ".mpeg", ".wmv", ".mkv" };

        public static MediaType GetMediaType(string path)
        {
            if (QuadeDex.Utilities.Utility.IsPhotoPath(path))
                return MediaType.JPG;
            if (QuadeDex.Utilities.Utility.IsRAWPath(path))
                return MediaType.RAW;

            string lowerPath = path.ToLower();
            return cVideoExtensions.Any(extension => lowerPath.EndsWith(extension)) ? MediaType.Video : MediaType.Other;
        }

        public static string EncoderBase64String(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        public static string DecoderBase64String(string base64)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }

        public static bool CheckNetworkConnecting()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }
    }
}
