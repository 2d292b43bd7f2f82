using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using NordaTor.Utilities;

namespace NordaTor.Data
{
    // The files received from the cards, kept in the client database so that a restart finds them again.
    public sealed class AlnoRexCardUploadManager
    {
        private const string SELECT = "SELECT id, signature, mac_address, file_size, file_name, flags, sync_status, spool_file_name, media_type, date_time, file_path FROM card_uploads ";

        private static readonly AlnoRexCardUploadManager mInstance = new AlnoRexCardUploadManager();
        public static AlnoRexCardUploadManager Instance { get { return mInstance; } }

        private readonly object mLocker = new object();
        private List<AlnoRexCardUpload> mPendingList = new List<AlnoRexCardUpload>();

        // The uploads received but not yet delivered to the desktop, as LoadPendingList found them.
        public List<AlnoRexCardUpload> PendingList
        {
            get { return mPendingList; }
        }

        public void Init()
        {
            Query("CREATE TABLE IF NOT EXISTS card_uploads (id integer not null primary key, signature varchar(32) unique, mac_address varchar(12), file_size integer, " +
                "file_name text, flags integer, sync_status integer, spool_file_name text, media_type integer, date_time text, file_path text);", null);
        }

        public void LoadPendingList()
        {
            mPendingList = Query(SELECT + "WHERE (flags & " + AlnoRexCardReceiver.ALNOREX_UPLOAD_FLAG_DELIVER_DESKTOP + ") = 0 ORDER BY id;", null);
        }

        // Stores a new upload; a signature already stored is not added again, its record is returned.
        public AlnoRexCardUpload AddCardUpload(string fileSignature, string macAddress, long fileSize, string fileName, int flags, int syncStatus, string spoolFileName, int mediaType)
        {
            AlnoRexCardUpload upload = new AlnoRexCardUpload
            {
                Signature = fileSignature,
                MacAddress = macAddress,
                FileSize = fileSize,
                FileName = fileName,
                Flags = flags,
                SyncStatus = syncStatus,
                SpoolFileName = spoolFileName,
                MediaType = mediaType
            };
            Query("INSERT OR IGNORE INTO card_uploads (signature, mac_address, file_size, file_name, flags, sync_status, spool_file_name, media_type, date_time, file_path) " +
                "VALUES (@signature, @mac_address, @file_size, @file_name, @flags, @sync_status, @spool_file_name, @media_type, @date_time, @file_path);", upload);
            return CardUploadBySignature(fileSignature) ?? upload;
        }

        public AlnoRexCardUpload CardUploadBySignature(string fileSignature)
        {
            return Query(SELECT + "WHERE signature = @signature;", new AlnoRexCardUpload { Signature = fileSignature }).FirstOrDefault();
        }

        public void UpdateWithCardUpload(AlnoRexCardUpload cardUpload)
        {
            Query("UPDATE card_uploads SET mac_address = @mac_address, file_size = @file_size, file_name = @file_name, flags = @flags, sync_status = @sync_status, " +
                "spool_file_name = @spool_file_name, media_type = @media_type, date_time = @date_time, file_path = @file_path WHERE signature = @signature;", cardUpload);
        }

        private List<AlnoRexCardUpload> Query(string sql, AlnoRexCardUpload upload)
        {
            List<AlnoRexCardUpload> uploads = new List<AlnoRexCardUpload>();
            lock (mLocker)
            {
                try
                {
                    using (SQLiteConnection connection = new SQLiteConnection(string.Format("Data Source={0}; Pooling=false; FailIfMissing=false;", DBFolderManager.GetClientDBPath())))
                    {
                        connection.Open();
                        using (SQLiteCommand command = connection.CreateCommand())
                        {
                            command.CommandText = sql;
                            if (upload != null)
                            {
                                command.Parameters.AddWithValue("@signature", upload.Signature);
                                command.Parameters.AddWithValue("@mac_address", upload.MacAddress);
                                command.Parameters.AddWithValue("@file_size", upload.FileSize);
                                command.Parameters.AddWithValue("@file_name", upload.FileName);
                                command.Parameters.AddWithValue("@flags", upload.Flags);
                                command.Parameters.AddWithValue("@sync_status", upload.SyncStatus);
                                command.Parameters.AddWithValue("@spool_file_name", upload.SpoolFileName);
                                command.Parameters.AddWithValue("@media_type", upload.MediaType);
                                command.Parameters.AddWithValue("@date_time", upload.DateTime);
                                command.Parameters.AddWithValue("@file_path", upload.FilePath);
                            }
                            using (SQLiteDataReader reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    uploads.Add(new AlnoRexCardUpload
                                    {
                                        FileID = Convert.ToUInt64(reader["id"]),
                                        Signature = reader["signature"] as string,
                                        MacAddress = reader["mac_address"] as string,
                                        FileSize = Convert.ToInt64(reader["file_size"]),
                                        FileName = reader["file_name"] as string,
                                        Flags = Convert.ToInt32(reader["flags"]),
                                        SyncStatus = Convert.ToInt32(reader["sync_status"]),
                                        SpoolFileName = reader["spool_file_name"] as string,
                                        MediaType = Convert.ToInt32(reader["media_type"]),
                                        DateTime = reader["date_time"] as string,
                                        FilePath = reader["file_path"] as string ?? string.Empty
                                    });
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.LogHelper.Instance.LogError("AlnoRexCardUploadManager: " + e.ToString());
                }
            }
            return uploads;
        }
    }
}
