/*
 * Collects static helpers and WPF value converters. Utility validates text with anchored regular
 * expressions, classifies file paths by extension, finds configured devices by MAC address in the
 * shared ConfigDataHelper.Instance configuration, calls two Win32 functions through P/Invoke,
 * builds an MD5 signature from a file's metadata and resets local state when the user switches.
 * SwitchUser deletes the server database file, then drops and recreates the upload_files table in
 * the client SQLite database; that drop-then-create order is what leaves the table empty. Most
 * helpers catch exceptions and return null, false, zero or the current time instead of throwing.
 * Each converter maps a bound boolean or number to a Visibility, brush or bitmap for XAML
 * bindings, and each one throws from ConvertBack, so it only works in one-way bindings.
 */
using System;
using System.IO;
using System.Text;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using AlnoRexCloud.Utilities;
using NordaTor;
using ConfigData;
using NordaTor.Utilities;

namespace QuadeDex.Utilities
{
    public class Utility
    {
        #region Constant
        /// <summary>
        /// Shell folder identifier of the kind SHGetSpecialFolderPath takes as its nFolder
        /// argument.
        /// </summary>
        public const int CSIDL_MYVIDEO = 14;
        /// <summary>
        /// The pattern is stored as text and cleaned before use. Each &lt;DQ&gt; placeholder
        /// becomes a double quote, and every tab, space, carriage return and line feed is removed,
        /// so the line breaks inside the literal mean nothing. Because spaces are stripped, a
        /// literal space cannot appear in the final pattern; whitespace must be written as \s.
        /// CheckEmail wraps the result in ^(?: ... )$ so that the whole input must match.
        /// </summary>
        private static string cRegexContent = "\r\n(?-xism:(?:(?-xism:(?-xism:(?-xism:(?-xism:(?-xism:(?-xism:\\\r\ns*\\((?:\\s*(?-xism:(?-xism:(?>[^()\\\\]+))|(?-xism:\\\\(?-xism:[^\r\n\\x0A\\x0D]))|(?-xism:\\s*\\((?:\\s*(?-xism:(?-xism:(?>[^()\\\\]+))\r\n|(?-xism:\\\\(?-xism:[^\\x0A\\x0D]))|)+)*\\s*\\)\\s*))+)*\\s*\\)\\s*)+\r\n|\\s+)*[^\\x00-\\x1F\\x7F()<>\\[\\]:;@\\,.<DQ>\\s]+(?-xism:(?-xism:\\\r\ns*\\((?:\\s*(?-xism:(?-xism:(?>[^()\\\\]+))|(?-xism:\\\\(?-xism:[^\r\n\\x0A\\x0D]))|(?-xism:\\s*\\((?:\\s*(?-xism:(?-xism:(?>[^()\\\\]+))\r\n|(?-xism:\\\\(?-xism:[^\\x0A\\x0D]))|)+)*\\s*\\)\\s*))+)*\\s*\\)\\s*)+\r\n|\\s+)*)|(?-xism:(?-xism:(?-xism:\\s*\\((?:\\s*(?-xism:(?-xism:(\r\n?>[^()\\\\]+))|(?-xism:\\\\(?-xism:[^\\x0A\\x0D]))|(?-xism:\\s*\\((?\r\n:\\s*(?-xism:(?-xism:(?>[^()\\\\]+))|(?-xism:\\\\(?-xism:[^\\x0A\\x\r\n0D]))|)+)*\\s*\\)\\s*))+)*\\s*\\)\\s*)+|\\s+)*<DQ>(?-xism:(?-xism:[\r\n^\\\\<DQ>])|(?-xism:\\\\(?-xism:[^\\x0A\\x0D])))+<DQ>(?-xism:(?-xi\r\nsm:\\s*\\((?:\\s*(?-xism:(?-xism:(?>[^()\\\\]+))|(?-xism:\\\\(?-xis\r\nm:[^\\x0A\\x0D]))|(?-xism:\\s*\\((?:\\s*(?-xism:(?-xism:(?>[^()\\\\\r\n]+))|(?-xism:\\\\(?-xism:[^\\x0A\\x0D]))|)+)*\\s*\\)\\s*))+)*\\s*\\)\\\r\ns*)+|\\s+)*))+)?(?-xism:(?-xism:(?-xism:\\s*\\((?:\\s*(?-xism:(?\r\n-xism:(?>[^()\\\\]+))|(?-xism:\\\\(?-xism:[^\\x0A\\x0D]))|(?-xism:\r\n\\s*\\((?:\\s*(?-xism:(?-xism:(?>[^()\\\\]+))|(?-xism:\\\\(?-xism:[\r\n^\\x0A\\x0D]))|)+)*\\s*\\)\\s*))+)*\\s*\\)\\s*)+|\\s+)*<(?-xism:(?-xi\r\nsm:(?-xism:(?-xism:(?-xism:\\s*\\((?:\\s*(?-xism:(?-xism:(?>[^(\r\n)\\\\]+))|(?-xism:\\\\(?-xism:[^\\x0A\\x0D]))|(?-xism:\\s*\\((?:\\s*(\r\n?-xism:(?-xism:(?>[^()\\\\]+))|(?-xism:\\\\(?-xism:[^\\x0A\\x0D]))\r\n|)+)*\\s*\\)\\s*))+)*\\s*\\)\\s*)+|\\s+)*(?-xism:[^\\x00-\\x1F\\x7F()<\r\n>\\[\\]:;@\\,.<DQ>\\s]+(?:\\.[^\\x00-\\x1F\\x7F()<>\\[\\]:;@\\,.<DQ>\\s]\r\n+)*)(?-xism:(?-xism:\\s*\\((?:\\s*(?-xism:(?-xism:(?>[^()\\\\]+))\r\n|(?-xism:\\\\(?-xism:[^\\x0A\\x0D]))|(?-xism:\\s*\\((?:\\s*(?-xism:\r\n(?-xism:(?>[^()\\\\]+))|(?-xism:\\\\(?-xism:[^\\x0A\\x0D]))|)+)*\\s\r\n*\\)\\s*))+)*\\s*\\)\\s*)+|\\s+)*)|(?-xism:(?-xism:(?-xism:\\s*\\((?\r\n:\\s*(?-xism:(?-xism:(?>[^()\\\\]+))|(?-xism:\\\\(?-xism:[^\\x0A\\x\r\n0D]))|(?-xism:\\s*\\((?:\\s*(?-xism:(?-xism:(?>[^()\\\\]+))|(?-xi\r\nsm:\\\\(?-xism:[^\\x0A\\x0D]))|)+)*\\s*\\)\\s*))+)*\\s*\\)\\s*)+|\\s+)*\r\n<DQ>(?-xism:(?-xism:[^\\\\<DQ>])|(?-xism:\\\\(?-xism:[^\\x0A\\x0D]\r\n)))+<DQ>(?-xism:(?-xism:\\s*\\((?:\\s*(?-xism:(?-xism:(?>[^()\\\\\r\n]+))|(?-xism:\\\\(?-xism:[^\\x0A\\x0D]))|(?-xism:\\s*\\((?:\\s*(?-x\r\nism:(?-xism:(?>[^()\\\\]+))|(?-xism:\\\\(?-xism:[^\\x0A\\x0D]))|)+\r\n)*\\s*\\)\\s*))+)*\\s*\\)\\s*)+|\\s+)*))\\@(?-xism:(?-xism:(?-xism:(\r\n?-xism:\\s*\\((?:\\s*(?-xism:(?-xism:(?>[^()\\\\]+))|(?-xism:\\\\(?\r\n-xism:[^\\x0A\\x0D]))|(?-xism:\\s*\\((?:\\s*(?-xism:(?-xism:(?>[^\r\n()\\\\]+))|(?-xism:\\\\(?-xism:[^\\x0A\\x0D]))|)+)*\\s*\\)\\s*))+)*\\s\r\n*\\)\\s*)+|\\s+)*(?-xism:[^\\x00-\\x1F\\x7F()<>\\[\\]:;@\\,.<DQ>\\s]+(\r\n?:\\.[^\\x00-\\x1F\\x7F()<>\\[\\]:;@\\,.<DQ>\\s]+)*)(?-xism:(?-xism:\r\n\\s*\\((?:\\s*(?-xism:(?-xism:(?>[^()\\\\]+))|(?-xism:\\\\(?-xism:[\r\n^\\x0A\\x0D]))|(?-xism:\\s*\\((?:\\s*(?-xism:(?-xism:(?>[^()\\\\]+)\r\n)|(?-xism:\\\\(?-xism:[^\\x0A\\x0D]))|)+)*\\s*\\)\\s*))+)*\\s*\\)\\s*)\r\n+|\\s+)*)|(?-xism:(?-xism:(?-xism:\\s*\\((?:\\s*(?-xism:(?-xism:\r\n(?>[^()\\\\]+))|(?-xism:\\\\(?-xism:[^\\x0A\\x0D]))|(?-xism:\\s*\\((\r\n?:\\s*(?-xism:(?-xism:(?>[^()\\\\]+))|(?-xism:\\\\(?-xism:[^\\x0A\\\r\nx0D]))|)+)*\\s*\\)\\s*))+)*\\s*\\)\\s*)+|\\s+)*\\[(?:\\s*(?-xism:(?-x\r\nism:[^\\[\\]\\\\])|(?-xism:\\\\(?-xism:[^\\x0A\\x0D])))+)*\\s*\\](?-xi\r\nsm:(?-xism:\\s*\\((?:\\s*(?-xism:(?-xism:(?>[^()\\\\]+))|(?-xism:\r\n\\\\(?-xism:[^\\x0A\\x0D]))|(?-xism:\\s*\\((?:\\s*(?-xism:(?-xism:(\r\n?>[^()\\\\]+))|(?-xism:\\\\(?-xism:[^\\x0A\\x0D]))|)+)*\\s*\\)\\s*))+\r\n)*\\s*\\)\\s*)+|\\s+)*)))>(?-xism:(?-xism:\\s*\\((?:\\s*(?-xism:(?-\r\nxism:(?>[^()\\\\]+))|(?-xism:\\\\(?-xism:[^\\x0A\\x0D]))|(?-xism:\\\r\ns*\\((?:\\s*(?-xism:(?-xism:(?>[^()\\\\]+))|(?-xism:\\\\(?-xism:[^\r\n\\x0A\\x0D]))|)+)*\\s*\\)\\s*))+)*\\s*\\)\\s*)+|\\s+)*))|(?-xism:(?-x\r\nism:(?-xism:(?-xism:(?-xism:\\s*\\((?:\\s*(?-xism:(?-xism:(?>[^\r\n()\\\\]+))|(?-xism:\\\\(?-xism:[^\\x0A\\x0D]))|(?-xism:\\s*\\((?:\\s*\r\n(?-xism:(?-xism:(?>[^()\\\\]+))|(?-xism:\\\\(?-xism:[^\\x0A\\x0D])\r\n)|)+)*\\s*\\)\\s*))+)*\\s*\\)\\s*)+|\\s+)*(?-xism:[^\\x00-\\x1F\\x7F()\r\n<>\\[\\]:;@\\,.<DQ>\\s]+(?:\\.[^\\x00-\\x1F\\x7F()<>\\[\\]:;@\\,.<DQ>\\s\r\n]+)*)(?-xism:(?-xism:\\s*\\((?:\\s*(?-xism:(?-xism:(?>[^()\\\\]+)\r\n)|(?-xism:\\\\(?-xism:[^\\x0A\\x0D]))|(?-xism:\\s*\\((?:\\s*(?-xism\r\n:(?-xism:(?>[^()\\\\]+))|(?-xism:\\\\(?-xism:[^\\x0A\\x0D]))|)+)*\\\r\ns*\\)\\s*))+)*\\s*\\)\\s*)+|\\s+)*)|(?-xism:(?-xism:(?-xism:\\s*\\((\r\n?:\\s*(?-xism:(?-xism:(?>[^()\\\\]+))|(?-xism:\\\\(?-xism:[^\\x0A\\\r\nx0D]))|(?-xism:\\s*\\((?:\\s*(?-xism:(?-xism:(?>[^()\\\\]+))|(?-x\r\nism:\\\\(?-xism:[^\\x0A\\x0D]))|)+)*\\s*\\)\\s*))+)*\\s*\\)\\s*)+|\\s+)\r\n*<DQ>(?-xism:(?-xism:[^\\\\<DQ>])|(?-xism:\\\\(?-xism:[^\\x0A\\x0D\r\n])))+<DQ>(?-xism:(?-xism:\\s*\\((?:\\s*(?-xism:(?-xism:(?>[^()\\\r\n\\]+))|(?-xism:\\\\(?-xism:[^\\x0A\\x0D]))|(?-xism:\\s*\\((?:\\s*(?-\r\nxism:(?-xism:(?>[^()\\\\]+))|(?-xism:\\\\(?-xism:[^\\x0A\\x0D]))|)\r\n+)*\\s*\\)\\s*))+)*\\s*\\)\\s*)+|\\s+)*))\\@(?-xism:(?-xism:(?-xism:\r\n(?-xism:\\s*\\((?:\\s*(?-xism:(?-xism:(?>[^()\\\\]+))|(?-xism:\\\\(\r\n?-xism:[^\\x0A\\x0D]))|(?-xism:\\s*\\((?:\\s*(?-xism:(?-xism:(?>[\r\n^()\\\\]+))|(?-xism:\\\\(?-xism:[^\\x0A\\x0D]))|)+)*\\s*\\)\\s*))+)*\\\r\ns*\\)\\s*)+|\\s+)*(?-xism:[^\\x00-\\x1F\\x7F()<>\\[\\]:;@\\,.<DQ>\\s]+\r\n(?:\\.[^\\x00-\\x1F\\x7F()<>\\[\\]:;@\\,.<DQ>\\s]+)*)(?-xism:(?-xism\r\n:\\s*\\((?:\\s*(?-xism:(?-xism:(?>[^()\\\\]+))|(?-xism:\\\\(?-xism:\r\n[^\\x0A\\x0D]))|(?-xism:\\s*\\((?:\\s*(?-xism:(?-xism:(?>[^()\\\\]+\r\n))|(?-xism:\\\\(?-xism:[^\\x0A\\x0D]))|)+)*\\s*\\)\\s*))+)*\\s*\\)\\s*\r\n)+|\\s+)*)|(?-xism:(?-xism:(?-xism:\\s*\\((?:\\s*(?-xism:(?-xism\r\n:(?>[^()\\\\]+))|(?-xism:\\\\(?-xism:[^\\x0A\\x0D]))|(?-xism:\\s*\\(\r\n(?:\\s*(?-xism:(?-xism:(?>[^()\\\\]+))|(?-xism:\\\\(?-xism:[^\\x0A\r\n\\x0D]))|)+)*\\s*\\)\\s*))+)*\\s*\\)\\s*)+|\\s+)*\\[(?:\\s*(?-xism:(?-\r\nxism:[^\\[\\]\\\\])|(?-xism:\\\\(?-xism:[^\\x0A\\x0D])))+)*\\s*\\](?-x\r\nism:(?-xism:\\s*\\((?:\\s*(?-xism:(?-xism:(?>[^()\\\\]+))|(?-xism\r\n:\\\\(?-xism:[^\\x0A\\x0D]))|(?-xism:\\s*\\((?:\\s*(?-xism:(?-xism:\r\n(?>[^()\\\\]+))|(?-xism:\\\\(?-xism:[^\\x0A\\x0D]))|)+)*\\s*\\)\\s*))\r\n+)*\\s*\\)\\s*)+|\\s+)*))))(?-xism:\\s*\\((?:\\s*(?-xism:(?-xism:(?\r\n>[^()\\\\]+))|(?-xism:\\\\(?-xism:[^\\x0A\\x0D]))|(?-xism:\\s*\\((?:\r\n\\s*(?-xism:(?-xism:(?>[^()\\\\]+))|(?-xism:\\\\(?-xism:[^\\x0A\\x0\r\nD]))|)+)*\\s*\\)\\s*))+)*\\s*\\)\\s*)*)".Replace("<DQ>", "\"").Replace("\t", "").Replace(" ", "").Replace("\r", "").Replace("\n", "");
        private static string cIPRegexContext = @"((?:(?:25[0-5]|2[0-4]\d|((1\d{2})|([1-9]?\d)))\.){3}(?:25[0-5]|2[0-4]\d|((1\d{2})|([1-9]?\d))))";

        #endregion

        /// <SUMMARY> 
        /// Retrieves the path of a special folder. 
        /// </SUMMARY> 
        /// <PARAM name="hwndOwner">the owner.</PARAM>
        /// <PARAM name="lpszPath">the path.</PARAM>
        /// <PARAM name="nFolder">the folder's integer identifier.</PARAM>
        /// <PARAM name="fCreatre">the folder is created if it does not exist.</PARAM>
        [DllImport("shell32.dll")]
        public static extern bool SHGetSpecialFolderPath(IntPtr hwndOwner, [Out] StringBuilder lpszPath, int nFolder, bool fCreatre);

        /// <SUMMARY> 
        /// 取得磁碟磁符之Serial Number。 
        /// </SUMMARY> 
        /// <PARAM name="PathName">String, usually "C:\\"</PARAM>
        /// <PARAM name="VolumeNameBuffer">String to recieve data</PARAM>
        /// <PARAM name="VolumeNameSize">Size of buffer</PARAM>
        /// <PARAM name="VolumeSerialNumber">VolumeSerialNumber</PARAM>
        /// <PARAM name="MaximumComponentLength">MaximumComponentLength</PARAM>
        /// <PARAM name="FileSystemFlags">FileSystemFlags</PARAM>
        /// <PARAM name="FileSystemNameBuffer">FileSystemNameBuffer</PARAM>
        /// <PARAM name="FileSystemNameSize">FileSystemNameSize</PARAM>
        /// <RETURNS>long</RETURNS>
        [DllImport("kernel32.dll")]
        private static extern long GetVolumeInformation(string PathName, StringBuilder VolumeNameBuffer, UInt32 VolumeNameSize, ref UInt32 VolumeSerialNumber, ref UInt32 MaximumComponentLength, ref UInt32 FileSystemFlags, StringBuilder FileSystemNameBuffer, UInt32 FileSystemNameSize);

        /// <summary>
        /// Returns the file's last write time. If reading it throws, for example on a malformed
        /// path, the current time is returned instead.
        /// </summary>
        public static DateTime GetFileTimeStamp(string path)
        {
            DateTime dt = DateTime.Now;

            try
            {
                dt = File.GetLastWriteTime(path);
            }
            catch { }

            return dt;
        }
        /// <summary>
        /// Return the string contained delimeter
        /// </summary>
        public static string GetMACAddressDelimetedByString(string macAddress, string delimeter)
        {
            // Splits a 12-character address into six pairs joined by the delimiter: "001122AABBCC"
            // with ":" gives "00:11:22:AA:BB:CC". Characters after the twelfth are dropped. A
            // shorter string makes Substring throw, and a null one throws as well; neither case is
            // caught here.
            return string.Empty + macAddress.Substring(0, 2) + delimeter +
            macAddress.Substring(2, 2) + delimeter +
            macAddress.Substring(4, 2) + delimeter +
            macAddress.Substring(6, 2) + delimeter +
            macAddress.Substring(8, 2) + delimeter +
            macAddress.Substring(10, 2);
        }

        /// <summary>
        /// Find Card item with mac address
        /// </summary>
        public static Card FindCardWithMac(string macAddress)
        {
            // Stays null if the lookup throws, for example when the configuration has not been
            // loaded.
            Card card = null;
            try
            {
                card = ConfigDataHelper.Instance.ConfigData.Cards.Find(
                    delegate(Card item)
                    {
                        // String == is an ordinal, case-sensitive comparison, so the caller must
                        // pass the same letter case and delimiter format as the stored MacAddress.
                        // "00:11:..." will not match "00-11-...".
                        return item.MacAddress == macAddress;
                    }
                    );
            }
            catch { }

            return card;
        }

        public static WifiCamera FindWifiCameraWithMac(string macAddress)
        {
            // Same lookup as FindCardWithMac, run over the configured WifiCameras, with the same
            // exact-match rule and the same null result when the lookup throws.
            WifiCamera wifiCamera = null;
            try
            {
                wifiCamera = ConfigDataHelper.Instance.ConfigData.WifiCameras.Find(
                    delegate(WifiCamera item)
                    {
                        return item.MacAddress == macAddress;
                    }
                    );
            }
            catch { }

            return wifiCamera;
        }

        public static FlashAir FindFlashAirWithMac(string macAddress)
        {
            // Same lookup as FindCardWithMac, run over the configured FlashAirs list.
            FlashAir flashAir = null;

            try
            {
                flashAir = ConfigDataHelper.Instance.ConfigData.FlashAirs.Find(
                    delegate(FlashAir item)
                    {
                        return item.MacAddress == macAddress;
                    }
                    );
            }
            catch { }

            return flashAir;
        }

        /// <SUMMARY> 
        /// Browser the Url. 
        /// </SUMMARY> 
        /// <PARAM name="uri">Url.</PARAM>
        public static void BrowserUrl(string uri)
        {
            try
            {
                // Hands the URI to Process.Start as the file to open.
                Process.Start(new ProcessStartInfo(uri));
            }
            catch
            {
                // If the first launch throws for any reason, this retries by starting IExplore.exe
                // with the URI as its argument. An exception from this second call is not caught
                // and reaches the caller.
                Process.Start("IExplore.exe", uri);
            }
        }

        /// <SUMMARY> 
        /// Check the Email is right. 
        /// </SUMMARY> 
        /// <PARAM name="email">The email string.</PARAM>
        public static bool CheckEmail(string email)
        {
            bool bIsRight = false;
            try
            {
                // The regex is built on every call with IgnoreCase. A null email makes Regex.Match
                // throw, and the catch turns that into false.
                bIsRight = Regex.Match(email, "^(?:" + cRegexContent + ")$", RegexOptions.IgnoreCase).Success;
            }
            catch { }
            return bIsRight;
        }

        /// <SUMMARY> 
        /// Check the ip address is right. 
        /// </SUMMARY> 
        /// <PARAM name="ipAddress">The IP Address string.</PARAM>
        public static bool CheckIPAddress(string ipAddress)
        {
            bool bIsRight = false;
            try
            {
                bIsRight = Regex.Match(ipAddress, "^" + cIPRegexContext + "$", RegexOptions.IgnoreCase).Success;
            }
            catch { }
            return bIsRight;
        }

        /// <SUMMARY> 
        /// Checks if the path or file extension is video file. 
        /// </SUMMARY> 
        /// <PARAM name="path">the video path.</PARAM>
        public static Boolean IsVideoPath(String path)
        {
            // Classification is left entirely to the media-type helper in AlnoRexCloud.Utilities.
            return AlnoRexCloud.Utilities.Utility.GetMediaType(path) == AlnoRexCloud.Utilities.MediaType.Video;
        }

        public static Boolean IsPhotoPath(String path)
        {
            Boolean bIsPhoto = false;
            try
            {
                // FileInfo is used only to isolate the file name. A path with invalid characters
                // makes it throw, and the method returns false.
                FileInfo fi = new FileInfo(path);
                // Names that begin with a dot are rejected before the extension test. So
                // "C:\\A\\IMG_01.JPG" is a photo, but "C:\\A\\._IMG_01.JPG" is not.
                if (fi.Name.StartsWith("."))
                {
                    return bIsPhoto;
                }

                // Lowercasing makes the extension test case-insensitive: ".JPG" and ".Jpeg" both
                // count.
                path = path.ToLower();
                if (path.EndsWith(".jpg") || path.EndsWith(".jpeg"))
                {
                    bIsPhoto = true;
                }
            }
            catch { }
            return bIsPhoto;

        }

        public static Boolean IsRAWPath(String path)
        {
            Boolean isRaw = false;
            try
            {
                // Applies the same dot-name and invalid-path rules as IsPhotoPath before the
                // extension test.
                FileInfo fi = new FileInfo(path);
                if (fi.Name.StartsWith("."))
                {
                    return isRaw;
                }

                path = path.ToLower();
                // True if the lowercased path ends in any listed extension. The list also includes
                // .mpo and .pdf, so those files count here too.
                if (path.EndsWith(".3fr") || path.EndsWith(".ari") || path.EndsWith(".arw") ||
                    path.EndsWith(".bay") || path.EndsWith(".crw") || path.EndsWith(".cr2") ||
                    path.EndsWith(".cap") || path.EndsWith(".dcs") || path.EndsWith(".dcr") ||
                    path.EndsWith(".dng") || path.EndsWith(".drf") || path.EndsWith(".eip") ||
                    path.EndsWith(".erf") || path.EndsWith(".fff") || path.EndsWith(".iiq") ||
                    path.EndsWith(".k25") || path.EndsWith(".mdc") || path.EndsWith(".mef") ||
                    path.EndsWith(".mos") || path.EndsWith(".mrw") || path.EndsWith(".nef") ||
                    path.EndsWith(".nrw") || path.EndsWith(".obm") || path.EndsWith(".orf") ||
                    path.EndsWith(".pef") || path.EndsWith(".ptx") || path.EndsWith(".pxn") ||
                    path.EndsWith(".r3d") || path.EndsWith(".raf") || path.EndsWith(".raw") ||
                    path.EndsWith(".rw1") || path.EndsWith(".rw2") || path.EndsWith(".rwz") ||
                    path.EndsWith(".sr2") || path.EndsWith(".srf") || path.EndsWith(".srw") ||
                    path.EndsWith(".x3f") || path.EndsWith(".mpo") || path.EndsWith(".pdf") ||
                    path.EndsWith(".x3f"))
                {
                    isRaw = true;
                }
            }
            catch { }
            return isRaw;
        }

        #region File operation helper
        /// <SUMMARY> 
        /// Calculate path's MD5 Signature. 
        /// </SUMMARY> 
        /// <PARAM name="path">target file path.</PARAM>
        public static string CalculateMD5Signature(string path)
        {
            // The signature is built from file metadata, not file content. Two files with the same
            // path, size and write time give the same signature, and the same file at another path
            // gives a different one.
            FileInfo fileInfo = new FileInfo(path);

            // CustomMD5 must be used in the order Init, one or more Update calls, then Final.
            // Feeding the same pieces in a different order gives a different digest.
            CustomMD5 _md5 = new CustomMD5();

            string signature = string.Empty;

            _md5.MD5Init();
            // The first piece hashed is the last write time, as its tick count in decimal text,
            // encoded with Encoding.Default.
            byte[] ticksBytes = System.Text.Encoding.Default.GetBytes(fileInfo.LastWriteTime.Ticks.ToString());
            _md5.MD5Update(ticksBytes, ticksBytes.Length);

            // The second piece is the path exactly as passed, with no normalisation of case or
            // separators. A differently written path to the same file therefore hashes
            // differently. Non-ASCII characters depend on what Encoding.Default is.
            byte[] pathBytes = System.Text.Encoding.Default.GetBytes(path);
            _md5.MD5Update(pathBytes, pathBytes.Length);

            // The last piece is the file size in decimal text. Reading Length throws for a missing
            // file, and nothing in this method catches that.
            byte[] lengthBytes = System.Text.Encoding.Default.GetBytes(fileInfo.Length.ToString());
            _md5.MD5Update(lengthBytes, lengthBytes.Length);

            // MD5Final writes the 16-byte digest into this buffer.
            byte[] md5 = new byte[16];
            _md5.MD5Final(md5);

            //convert binary to string
            signature = DataConvertHelper.Encode(md5, 16);

            // Holds the 16 digest bytes converted to text by DataConvertHelper.Encode.
            return signature;
        }

        /// <SUMMARY> 
        /// Get the volume serial number. 
        /// </SUMMARY> 
        /// <PARAM name="path">path.</PARAM>
        public static UInt32 GetVolumeSerialNumber(String path)
        {
            // Stays 0 when GetVolumeInformation reports failure, so callers cannot tell a failed
            // query from a volume whose serial really is 0.
            uint volumeSerialNumber = 0;
            UInt32 serial = 0;
            UInt32 max = 0;
            // 256-character buffers for the volume label and the file-system name. Their
            // capacities are passed as the buffer sizes, and only the serial number is used.
            StringBuilder volume = new StringBuilder(256);
            UInt32 flags = 0;
            StringBuilder name = new StringBuilder(256);
            // A nonzero result means the call succeeded and filled in serial.
            if (GetVolumeInformation(path, volume, (UInt32)volume.Capacity, ref serial, ref max, ref flags, name, (UInt32)name.Capacity) != 0)
            {
                volumeSerialNumber = serial;
            }

            return volumeSerialNumber;
        }

        /// <SUMMARY> 
        /// Switch other user, reset the local databases. 
        /// </SUMMARY> 
        public static void SwitchUser()
        {
            // All steps share one catch. If deleting the server database throws, the client table
            // is neither dropped nor recreated, and the caller is not told.
            try
            {
                //Delete the server side database file.
                DBFolderManager.DeleteFile(DBFolderManager.GetServerDBPath());
                // The drop must come first. The create step uses IF NOT EXISTS, so without the
                // drop the old rows would survive the user switch.
                Drop_UploadFileDb();
                Create_UploadFileDb();
            }
            catch { }
        }

        #region Db Operations
        private static void Drop_UploadFileDb()
        {
            // Opens its own connection to the client database and releases it before returning, so
            // it does not depend on any other open connection.
            using (var connectionfactory = new SQLiteFactory())
            {
                using (var connection = connectionfactory.CreateConnection())
                {
                    // set the connection string
                    var connectionString = string.Format("Data Source={0}; Pooling=false; FailIfMissing=false;", DBFolderManager.GetClientDBPath());
                    connection.ConnectionString = connectionString;

                    // open the connection
                    connection.Open();

                    // create the commands
                    using (var command = connection.CreateCommand())
                    {
                        // drop the table
                        try
                        {
                            // Dropping a table that does not exist throws. That error is
                            // swallowed, so this step is harmless on a fresh database.
                            command.CommandText = "drop table upload_files";
                            command.ExecuteNonQuery();
                            command.Dispose();

                        }
                        catch { }
                    }

                    // close the connection
                    connection.Close();
                    connectionfactory.Dispose();
                }
            }

        }

        private static void Create_UploadFileDb()
        {
            // Uses a fresh connection with the same settings as Drop_UploadFileDb, because each
            // step opens and closes its own connection.
            using (var connectionfactory = new SQLiteFactory())
            {
                using (var connection = connectionfactory.CreateConnection())
                {
                    // set the connection string
                    var connectionString = string.Format("Data Source={0}; Pooling=false; FailIfMissing=false;", DBFolderManager.GetClientDBPath());
                    connection.ConnectionString = connectionString;

                    // open the connection
                    connection.Open();

                    // create the commands
                    using (var command = connection.CreateCommand())
                    {
                        // create the table
                        try
                        {
                            // IF NOT EXISTS makes this step a no-op when the table is already
                            // there. In SQLite an "integer not null primary key" column is the
                            // row's own key.
                            command.CommandText = "CREATE TABLE IF NOT EXISTS upload_files (server_id integer not null primary key, signature varchar(40), path text);";
                            command.ExecuteNonQuery();
                            command.Dispose();

                        }
                        catch { }
                    }

                    // close the connection
                    connection.Close();
                    connectionfactory.Dispose();
                }
            }
        }

        #endregion


        #endregion
    }

    #region Convert class
    public class BooleanToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// The parameter acts as an invert flag, and the result is the XOR of value and flag. With
        /// value true and no parameter the result is Visible; with value true and parameter "True"
        /// it is Collapsed; with value false and "True" it is Visible.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Boolean bVisible = false;
            if (parameter != null)
            {
                // Boolean.Parse accepts only "true" or "false" (any case, surrounding whitespace
                // allowed). Any other parameter text throws FormatException, which is not caught.
                bVisible = Boolean.Parse(parameter.ToString());
            }

            // The bound value must be a boxed bool. Any other type throws InvalidCastException,
            // and null throws as well.
            Boolean bOption = (Boolean)value;
            return (bOption && !bVisible) || (!bOption && bVisible) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class IntensityIconConvert : IValueConverter
    {
        /// <summary>
        /// Picks one of four pack-URI icons from a percentage.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The unboxing cast needs a boxed Byte specifically. An int holding 30 would throw
            // InvalidCastException, not convert.
            Byte percent = (Byte)value;

            string imageName = "";

            // The bands are 41 and up High, 21 to 40 Normal, 6 to 20 Low, and 0 to 5 Empty. So 40
            // gives Normal and 5 gives Empty.
            if (percent > 40)
            {
                imageName = "pack://application:,,,/Assets/HighIntensity.png";
            }
            else if (percent > 20)
            {
                imageName = "pack://application:,,,/Assets/NormalIntensity.png";
            }
            else if (percent > 5)
            {
                imageName = "pack://application:,,,/Assets/LowIntensity.png";
            }
            else
            {
                imageName = "pack://application:,,,/Assets/EmptyIntensity.png";
            }

            // Every call builds a new BitmapImage from the absolute pack URI.
            return new BitmapImage(new Uri(imageName));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class BooleanToVisibilityHiddenConverter : IValueConverter
    {
        /// <summary>
        /// Same invert-flag logic and parse rules as BooleanToVisibilityConverter.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Boolean bVisible = false;
            if (parameter != null)
            {
                bVisible = Boolean.Parse(parameter.ToString());
            }

            Boolean bOption = (Boolean)value;
            // Uses Hidden instead of Collapsed, so the element keeps its layout space while
            // invisible.
            return (bOption && !bVisible) || (!bOption && bVisible) ? Visibility.Visible : Visibility.Hidden;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class MobiCardIconConvert : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Requires a boxed bool, as the other boolean converters do.
            Boolean isMobiConnectMode = (Boolean)value;
            string iconName = string.Empty;
            if (isMobiConnectMode)
            {
                iconName = "/Assets/OptionItemIcon2.png";
            }
            else
            {
                iconName = "/Assets/OptionItemIcon.png";
            }

            // The icon path is a relative URI, unlike the absolute pack URIs the intensity
            // converters use.
            return new BitmapImage(new Uri(iconName, UriKind.Relative));

        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
    public class TextBlockConvert : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A false value shows the text with the system grayed-text brush, and true uses the
            // normal control text brush.
            Boolean inUse = (Boolean)value;

            if (!inUse)
                return SystemColors.GrayTextBrush;
            else
                return SystemColors.ControlTextBrush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class IntegerToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Starts as Visible, so a value that cannot be converted leaves the element shown.
            Visibility visiblity = Visibility.Visible;
            try
            {
                // Collapses only for counts above zero. Convert.ToInt32 turns null into 0, which
                // gives Visible. It rounds 0.6 to 1, which gives Collapsed, and 3 also gives
                // Collapsed. Non-numeric text throws FormatException, which is caught and leaves
                // Visible.
                if (System.Convert.ToInt32(value) > 0) visiblity = Visibility.Collapsed;
            }
            catch { }

            return visiblity;


        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class SignalQualityIconConvert : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Accepts any convertible value, and null becomes 0. Unlike
            // IntegerToVisibilityConverter there is no catch, so text that is not a number throws
            // to the binding.
            int signalQuality = System.Convert.ToInt32(value);

            string imageName = "";

            // The bands are 71 and up High, 41 to 70 Normal, 11 to 40 Low, and 10 or less,
            // including negatives, Empty. So 70 gives Normal and 10 gives Empty.
            if (signalQuality > 70)
            {
                imageName = "pack://application:,,,/Assets/HighIntensity.png";
            }
            else if (signalQuality > 40)
            {
                imageName = "pack://application:,,,/Assets/NormalIntensity.png";
            }
            else if (signalQuality > 10)
            {
                imageName = "pack://application:,,,/Assets/LowIntensity.png";
            }
            else
            {
                imageName = "pack://application:,,,/Assets/EmptyIntensity.png";
            }

            return new BitmapImage(new Uri(imageName));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    #endregion
}
