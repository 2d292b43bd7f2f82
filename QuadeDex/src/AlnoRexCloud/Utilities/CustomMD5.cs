using System;
using System.Security.Cryptography;

namespace AlnoRexCloud.Utilities
{
    // Incremental MD5 in the card protocol's C style: MD5Init, MD5Update(bytes, length)..., MD5Final(digest16).
    public class CustomMD5
    {
        private readonly MD5 mMD5 = MD5.Create();

        public void MD5Init()
        {
            mMD5.Initialize();
        }

        public void MD5Update(byte[] input, int length)
        {
            mMD5.TransformBlock(input, 0, length, null, 0);
        }

        public void MD5Final(byte[] digest)
        {
            mMD5.TransformFinalBlock(new byte[0], 0, 0);
            Array.Copy(mMD5.Hash, digest, 16);
            mMD5.Initialize();
        }
    }
}
