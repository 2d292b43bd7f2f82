using System;
using System.IO;
using System.Text;

namespace AlnoRexCloud.Utilities
{
    public static class ExifDataHelper
    {
        private const int TAG_DATE_TIME = 0x0132;
        private const int TAG_EXIF_IFD = 0x8769;
        private const int TAG_DATE_TIME_ORIGINAL = 0x9003;
        private const int TAG_THUMBNAIL_OFFSET = 0x0201;
        private const int TAG_THUMBNAIL_LENGTH = 0x0202;

        // Reads the date and the embedded thumbnail of a JPEG (or of its first bytes); null when it has no EXIF block.
        public static ExifData ReadExifData(string path, bool readThumbnail)
        {
            byte[] data = File.ReadAllBytes(path);
            if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8)
                return null;

            int position = 2;
            while (position + 10 <= data.Length && data[position] == 0xFF && data[position + 1] != 0xDA)
            {
                if (data[position + 1] == 0xE1 && Encoding.ASCII.GetString(data, position + 4, 6) == "Exif\0\0")
                {
                    return ReadTiff(data, position + 10, readThumbnail);
                }
                position += 2 + (data[position + 2] << 8 | data[position + 3]);
            }
            return null;
        }

        private static ExifData ReadTiff(byte[] data, int start, bool readThumbnail)
        {
            bool littleEndian = data[start] == 'I';
            Func<int, int> u16 = offset => littleEndian ? data[start + offset] | data[start + offset + 1] << 8 : data[start + offset] << 8 | data[start + offset + 1];
            Func<int, int> u32 = offset => littleEndian ? u16(offset) | u16(offset + 2) << 16 : u16(offset) << 16 | u16(offset + 2);
            // the value of an IFD entry (SHORT or LONG), or -1 when the IFD has no such tag
            Func<int, int, int> find = (ifd, tag) =>
            {
                for (int entry = ifd + 2; entry < ifd + 2 + u16(ifd) * 12; entry += 12)
                {
                    if (u16(entry) == tag)
                        return u16(entry + 2) == 3 ? u16(entry + 8) : u32(entry + 8);
                }
                return -1;
            };

            int ifd0 = u32(4);
            int exifIfd = find(ifd0, TAG_EXIF_IFD);
            int dateOffset = exifIfd > 0 ? find(exifIfd, TAG_DATE_TIME_ORIGINAL) : -1;
            if (dateOffset < 0)
                dateOffset = find(ifd0, TAG_DATE_TIME);
            string dateTime = dateOffset < 0 || start + dateOffset + 19 > data.Length ? null : Encoding.ASCII.GetString(data, start + dateOffset, 19);

            byte[] thumbnail = null;
            int ifd1 = readThumbnail ? u32(ifd0 + 2 + u16(ifd0) * 12) : 0;
            if (ifd1 > 0)
            {
                int thumbnailOffset = find(ifd1, TAG_THUMBNAIL_OFFSET);
                int thumbnailLength = find(ifd1, TAG_THUMBNAIL_LENGTH);
                if (thumbnailOffset > 0 && thumbnailLength > 0 && start + thumbnailOffset + thumbnailLength <= data.Length)
                {
                    thumbnail = new byte[thumbnailLength];
                    Array.Copy(data, start + thumbnailOffset, thumbnail, 0, thumbnailLength);
                }
            }
            return new ExifData(dateTime, thumbnail);
        }
    }
}
