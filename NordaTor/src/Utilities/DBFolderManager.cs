using System;
using System.Security.Principal;
using System.Management;
using System.IO;
using System.Text;

using System.Security.Cryptography;

using Microsoft.Win32;
namespace NordaTor.Utilities
{
    public class DBFolderManager
    {
        private const string CLIENT_DATA_NAME = "client.db";
        private const string SERVER_DATA_NAME = "server.db";

        public static void DeleteFile(string path)
        {
            try
            {
                if (File.Exists(path) == true)
                    File.Delete(path);
            }
            catch
            {
                //leave this here, parameters passed into this are not always valid.
            }
        }

        public static void Rename(string oldPath, string newPath)
        {
            try
            {
                File.Move(oldPath, newPath);
            }
            catch
            {
                //leave this here, parameters passed into this are not always valid.
            }
        }

    public static bool CreateDirectory(string path)
        {
            bool retval = false;
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                retval = true;
            }
            catch
            {
                //leave this here, parameters passed into this are not always valid.
            }
            return retval;
        }

        public static string GetCloudLocation()
        {
            string systemDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            systemDataPath = System.IO.Path.Combine(systemDataPath, "AlnoRex\\cloud");

            try
            {
                DBFolderManager.CreateDirectory(systemDataPath);
            }
            catch { }
            return systemDataPath;
        }

    public static string GetClientDBPath()
        {
            return System.IO.Path.Combine(GetCloudLocation(), CLIENT_DATA_NAME);
        }

        public static string GetServerDBPath()
        {
            return System.IO.Path.Combine(GetCloudLocation(), SERVER_DATA_NAME);
        }

        // The spool folder of a card's uploads.
        public static string GetIncomingFolder(string macAddress)
        {
            return GetDataFolder("incoming", macAddress);
        }

        // Where a received tar is unpacked before delivery.
        public static string GetDeliverFolder(string macAddress)
        {
            return GetDataFolder("deliver", macAddress);
        }

        private static string GetDataFolder(string name, string macAddress)
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlnoRex", name, macAddress);
            CreateDirectory(path);
            return path;
        }

        // The path itself when it is free, else "name (n).ext" beside it with the first free n; a file that isSame
        // accepts is taken as it is.
        public static string GetUniqueFileName(string path, Func<string, bool> isSame = null)
        {
            string uniquePath = path;
            for (int i = 1; Directory.Exists(uniquePath) || File.Exists(uniquePath) && (isSame == null || !isSame(uniquePath)); i++)
            {
                uniquePath = Path.Combine(Path.GetDirectoryName(path), string.Format("{0} ({1}){2}", Path.GetFileNameWithoutExtension(path), i, Path.GetExtension(path)));
            }
            return uniquePath;
        }

        public static string GetDefaultVideoFolder()
        {
            StringBuilder path = new StringBuilder(260);
            QuadeDex.Utilities.Utility.SHGetSpecialFolderPath(IntPtr.Zero, path, QuadeDex.Utilities.Utility.CSIDL_MYVIDEO, false);
            return path.ToString();
        }
    }
}
