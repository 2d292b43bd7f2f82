using System.IO;

namespace AlnoRexCloud.Utilities
{
    public class ExifData
    {
        private byte[] mThumbnail;
        private object mThumbImage; // System.Drawing.Image, made on first use so that the class loads without System.Drawing

        internal ExifData(string dateTimeTag, byte[] thumbnail)
        {
            DateTimeTag = dateTimeTag;
            mThumbnail = thumbnail;
        }

        // "yyyy:MM:dd HH:mm:ss" as EXIF writes it; null when the picture has none.
        public string DateTimeTag { get; private set; }

        public System.Drawing.Image ThumbImageTag
        {
            get
            {
                if (mThumbImage == null && mThumbnail != null)
                {
                    try
                    {
                        mThumbImage = System.Drawing.Image.FromStream(new MemoryStream(mThumbnail));
                    }
                    catch (System.ArgumentException)
                    {
                        mThumbnail = null; // not a picture GDI+ can read
                    }
                }
                return (System.Drawing.Image)mThumbImage;
            }
        }
    }
}
