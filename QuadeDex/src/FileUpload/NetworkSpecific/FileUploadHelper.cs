using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Text;
using AlnoRexCloud.Data;
using AlnoRexCloud.WebRequest;
using Logger;
using NordaTor.Utilities;
using QuadeDex.Utilities;

namespace QuadeDex.FileUpload.NetworkSpecific
{
    // Keeps the client database's upload_files table (the one Utility.Create_UploadFileDb makes): the cloud's media
    // that are on this machine, uploaded from it or downloaded to it, with their server id, signature and local path.
    public class FileUploadHelper
    {
        private static readonly object mLocker = new object();

        public void UploadComplete(byte[] responseData, string filePath)
        {
            Record(JSON.parse<UploadResponseData>(Encoding.UTF8.GetString(responseData)), filePath);
        }

        public void Record(UploadResponseData media, string filePath)
        {
            Query("INSERT OR REPLACE INTO upload_files (server_id, signature, path) VALUES (@p0, @p1, @p2)", long.Parse(media.id), media.signature, filePath);
            LogHelper.Instance.LogInfo(string.Format("Cloud media {0} is {1}", media.id, filePath));
        }

        public bool IsRecorded(long serverId)
        {
            return Query("SELECT server_id FROM upload_files WHERE server_id = @p0", serverId).Count > 0;
        }

        // The signatures of the received files that were delivered to this machine (AlnoRexCardUploadManager's
        // card_uploads records with a file_path) and whose path upload_files does not hold, oldest first.
        public List<string> GetUnrecordedDeliveries()
        {
            return Query("SELECT signature FROM card_uploads WHERE file_path <> '' AND file_path NOT IN (SELECT path FROM upload_files WHERE path IS NOT NULL) ORDER BY id").ConvertAll(value => (string)value);
        }

        // The first column of each row.
        private static List<object> Query(string sql, params object[] values)
        {
            List<object> rows = new List<object>();
            lock (mLocker)
            {
                using (SQLiteConnection connection = new SQLiteConnection(string.Format("Data Source={0}; Pooling=false; FailIfMissing=false;", DBFolderManager.GetClientDBPath())))
                {
                    connection.Open();
                    connection.ExecuteScalar("CREATE TABLE IF NOT EXISTS upload_files (server_id integer not null primary key, signature varchar(40), path text);");
                    using (SQLiteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = sql;
                        for (int i = 0; i < values.Length; i++)
                        {
                            command.Parameters.AddWithValue("@p" + i, values[i]);
                        }
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                rows.Add(reader[0]);
                            }
                        }
                    }
                }
            }
            return rows;
        }
    }
}
