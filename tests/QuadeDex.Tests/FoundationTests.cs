using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using AlnoRexCloud.Data;
using AlnoRexCloud.Utilities;
using AlnoRexCloud.WebRequest;
using NordaTor.Data;
using NordaTor.Utilities;
using Xunit;
using CloudUtility = AlnoRexCloud.Utilities.Utility;
using Utility = QuadeDex.Utilities.Utility;

namespace QuadeDex.Tests
{
    public class FoundationTests
    {
        private static object Scalar(string sql)
        {
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + DBFolderManager.GetClientDBPath() + "; Pooling=false;"))
            {
                connection.Open();
                return new SQLiteCommand(sql, connection).ExecuteScalar();
            }
        }

        // A file's signature is MD5(write ticks | path | length); the card's MAC as the settings store it.
        [Fact]
        public void FileSignatureAndDelimitedMac()
        {
            string path = Path.Combine(TestEnvironment.NewFolder(), "IMG_0001.JPG");
            File.WriteAllText(path, "photo");
            FileInfo info = new FileInfo(path);
            byte[] text = Encoding.Default.GetBytes(info.LastWriteTime.Ticks + path + info.Length);
            string signature = Utility.CalculateMD5Signature(path);
            Assert.Equal(Convert.ToHexString(MD5.HashData(text)).ToLowerInvariant(), signature);

            Assert.Equal("00-18-56-12-34-ab", Utility.GetMACAddressDelimetedByString("0018561234ab", "-"));
        }

        // Switching user deletes server.db and leaves an empty upload_files table; the card uploads stay.
        [Fact]
        public void SwitchUserResetsTheCloudDatabases()
        {
            string[] dbs = { DBFolderManager.GetClientDBPath(), DBFolderManager.GetServerDBPath() };
            byte[][] before = dbs.Select(db => File.Exists(db) ? File.ReadAllBytes(db) : null).ToArray();
            try
            {
                File.Delete(dbs[0]);
                Utility.SwitchUser();
                Assert.Equal(0L, Scalar("SELECT count(*) FROM upload_files"));

                AlnoRexCardUploadManager.Instance.Init();
                AlnoRexCardUploadManager.Instance.AddCardUpload("f00d", "0018561234ab", 1, "a.jpg", 0, 0, "spool", 0);
                Scalar("INSERT INTO upload_files (server_id, signature, path) VALUES (7, 'beef', '/a.jpg')");
                File.WriteAllText(dbs[1], "server data");
                Utility.SwitchUser();
                Assert.Equal(0L, Scalar("SELECT count(*) FROM upload_files"));
                Assert.False(File.Exists(dbs[1]));
                Assert.NotNull(AlnoRexCardUploadManager.Instance.CardUploadBySignature("f00d"));
            }
            finally
            {
                for (int i = 0; i < 2; i++)
                {
                    File.Delete(dbs[i]);
                    if (before[i] != null) File.WriteAllBytes(dbs[i], before[i]);
                }
                AlnoRexCardUploadManager.Instance.LoadPendingList();
            }
        }

        // A recorded upload is found again (new connection, pending list) until marked delivered; a
        // signature already recorded is not added twice.
        [Fact]
        public void CardUploadsOutliveARestartAndDuplicatesAreFound()
        {
            AlnoRexCardUploadManager manager = AlnoRexCardUploadManager.Instance;
            string signature = Guid.NewGuid().ToString("N");
            manager.Init();
            try
            {
                AlnoRexCardUpload first = manager.AddCardUpload(signature, "0018561234ab", 4096, "IMG_0002.JPG", 0, 0, "/spool/" + signature, (int)MediaType.JPG);
                // each record keeps its own id, the one the card is told in GetPhotoStatus
                AlnoRexCardUpload second = manager.AddCardUpload(signature + "2", "0018561234ab", 1, "IMG_0003.JPG", 0, 0, "x", (int)MediaType.JPG);
                Assert.Equal(Scalar("SELECT id FROM card_uploads WHERE signature = '" + signature + "'"), (long)first.FileID);
                Assert.NotEqual(first.FileID, second.FileID);
                AlnoRexCardUpload again = manager.AddCardUpload(signature, "0018561234ab", 1, "other.mov", 0, 0, "x", (int)MediaType.Video);
                Assert.Equal("IMG_0002.JPG", again.FileName);
                Assert.Equal(1L, Scalar("SELECT count(*) FROM card_uploads WHERE signature = '" + signature + "'"));

                manager.LoadPendingList();
                AlnoRexCardUpload pending = manager.PendingList.Single(u => u.Signature == signature);
                Assert.Equal((4096L, "/spool/" + signature, (int)MediaType.JPG), (pending.FileSize, pending.SpoolFileName, pending.MediaType));

                pending.Flags |= 12;
                pending.DateTime = "2024-05-06 07:08:09";
                manager.UpdateWithCardUpload(pending);
                manager.LoadPendingList();
                Assert.DoesNotContain(manager.PendingList, u => u.Signature == signature);
                AlnoRexCardUpload delivered = manager.CardUploadBySignature(signature);
                Assert.Equal((12, "2024-05-06 07:08:09"), (delivered.Flags, delivered.DateTime));
            }
            finally
            {
                Scalar("DELETE FROM card_uploads WHERE signature IN ('" + signature + "', '" + signature + "2')");
                manager.LoadPendingList();
            }
        }

        // LaunchActivation's arguments read back as ParseParams does.
        [Fact]
        public void HandOffArgumentsCarryTheAccount()
        {
            var auth = new AuthorizationData { access_token = "a+/b=", expires_in = "3600", refresh_token = "r", token_type = "bearer" };
            var user = new UserInfoData { id = "42", name = "Zoë 山田", email = "z@example.com", plus_expiration_date = "2027-03-01T12:00:00Z" };
            string arg = "AddCard";
            arg += " AuthorizationData:" + CloudUtility.EncoderBase64String(JSON.stringify(auth));
            arg += " UserInfoData:" + CloudUtility.EncoderBase64String(JSON.stringify(user));

            string[] args = arg.Split(' ');
            var authRead = JSON.parse<AuthorizationData>(CloudUtility.DecoderBase64String(args[1].Substring("AuthorizationData:".Length)));
            var userRead = JSON.parse<UserInfoData>(CloudUtility.DecoderBase64String(args[2].Substring("UserInfoData:".Length)));
            Assert.Equal(JSON.stringify(auth), JSON.stringify(authRead));
            Assert.Equal(JSON.stringify(user), JSON.stringify(userRead));
            Assert.Equal(new DateTime(2027, 3, 1, 12, 0, 0, DateTimeKind.Utc), new UserInfoDataWrapper(userRead).ExpireDateTime.ToUniversalTime());
        }

        // Credential and integrity digests: MD5 fed in pieces, restarted by MD5Init, reused after MD5Final.
        [Fact]
        public void CardDigestIsMd5FedInPieces()
        {
            CustomMD5 md5 = new CustomMD5();
            byte[] digest = new byte[16];
            byte[] text = Encoding.ASCII.GetBytes("The quick brown fox jumps over the lazy dog");
            for (int round = 0; round < 2; round++)
            {
                md5.MD5Init();
                md5.MD5Update(Encoding.ASCII.GetBytes("stale"), 5);
                md5.MD5Init();
                md5.MD5Update(text.Take(10).Concat(new byte[6]).ToArray(), 10);
                md5.MD5Update(text.Skip(10).ToArray(), text.Length - 10);
                md5.MD5Final(digest);
                Assert.Equal("9e107d9d372bb6826bd81d3542a419d6", DataConvertHelper.Encode(digest, 16));
            }

            byte[] mac = DataConvertHelper.Decode("0018561234AB");
            Assert.Equal(new byte[] { 0x00, 0x18, 0x56, 0x12, 0x34, 0xab }, mac);
            Assert.Equal("001856", DataConvertHelper.Encode(mac, 3));
        }

        // The EXIF date a photo is filed by, from the 256 KiB ExifDataFromSpoolFile writes: DateTimeOriginal,
        // else IFD0's DateTime; either byte order.
        [Fact]
        public void ExifDateOfASpooledJpeg()
        {
            Assert.Equal("2024:05:06 07:08:09", ReadExif(Jpeg(false, 0x9003, false)).DateTimeTag);
            Assert.Equal("2001:02:03 04:05:06", ReadExif(Jpeg(true, 0x9004, true)).DateTimeTag);
            Assert.Null(ReadExif(Encoding.ASCII.GetBytes("not a picture")));
            // the first bytes of a picture, which end before its date: no date, no failure
            string part = Path.Combine(TestEnvironment.NewFolder(), "part");
            File.WriteAllBytes(part, Jpeg(false, 0x9003, false).Take(90).ToArray());
            Assert.Null(ExifDataHelper.ReadExifData(part, true).DateTimeTag);
        }

        private static ExifData ReadExif(byte[] data)
        {
            byte[] spool = new byte[262144];
            data.CopyTo(spool, 0);
            string path = Path.Combine(TestEnvironment.NewFolder(), "spooltemp");
            File.WriteAllBytes(path, spool);
            return ExifDataHelper.ReadExifData(path, true);
        }

        // SOI, [JFIF APP0], APP1 Exif: IFD0 {DateTime 2001, Exif IFD}, Exif IFD {exifTag: 2024}.
        private static byte[] Jpeg(bool bigEndian, int exifTag, bool jfif)
        {
            byte[] tiff = new byte[96];
            Action<int, int, int> put = (at, value, size) =>
            {
                for (int i = 0; i < size; i++)
                    tiff[at + (bigEndian ? size - 1 - i : i)] = (byte)(value >> (8 * i));
            };
            tiff[0] = tiff[1] = (byte)(bigEndian ? 'M' : 'I');
            put(2, 42, 2); put(4, 8, 4);
            put(8, 2, 2);
            put(10, 0x0132, 2); put(12, 2, 2); put(14, 20, 4); put(18, 56, 4);
            put(22, 0x8769, 2); put(24, 4, 2); put(26, 1, 4); put(30, 38, 4);
            put(38, 1, 2);
            put(40, exifTag, 2); put(42, 2, 2); put(44, 20, 4); put(48, 76, 4);
            Encoding.ASCII.GetBytes("2001:02:03 04:05:06").CopyTo(tiff, 56);
            Encoding.ASCII.GetBytes("2024:05:06 07:08:09").CopyTo(tiff, 76);

            byte[] app0 = jfif ? new byte[] { 0xFF, 0xE0, 0, 4, 1, 1 } : new byte[0];
            return new byte[] { 0xFF, 0xD8 }.Concat(app0).Concat(new byte[] { 0xFF, 0xE1, 0, (byte)(8 + tiff.Length) })
                .Concat(Encoding.ASCII.GetBytes("Exif\0\0")).Concat(tiff).Concat(new byte[] { 0xFF, 0xD9 }).ToArray();
        }
    }
}
