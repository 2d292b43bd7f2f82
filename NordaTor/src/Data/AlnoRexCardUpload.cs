using System;
using System.Security.Cryptography;

using NordaTor;
using NordaTor.Utilities;
namespace NordaTor.Data
{
    public class AlnoRexCardUpload
    {
        public int Flags { get; set; }
        public string Signature { get; set; }
        public long FileSize { get; set; }
        public int SyncStatus { get; set; }
        public string FileName { get; set; }
        public string DateTime { get; set; }
        public string SpoolFileName { get; set; }
        public int MediaType { get; set; }
        
        private ulong mFileID = 0;
        public ulong FileID 
        { 
            get { return this.mFileID;}
            set { this.mFileID = value; }
        }

        public AlnoRexCardUpload()
        {
            FilePath = string.Empty;
        }

        public string FilePath { get; set; }
        public string MacAddress { get; set; }
    }
}
