/*
 * Holds data-contract types for authorization, user info and upload replies, which a DataContract
 * serializer fills; every member marked IsRequired makes deserialization fail when it is absent.
 * Setting an upload reply's media text extracts a signature from it, and the wrapper parses the
 * user's plus expiration text into a DateTime once, at construction.
 */
using System;
using System.Runtime.Serialization;

namespace AlnoRexCloud.Data
{
    [DataContract]
	public class AuthorizationData
	{
        [DataMember(IsRequired = true)]
		public string access_token { get; set; }
        [DataMember(IsRequired = true)]
		public string expires_in { get; set; }
        [DataMember(IsRequired = true)]
		public string refresh_token { get; set; }
        [DataMember(IsRequired = true)]
		public string token_type { get; set; }
}

	
	[DataContract]
	public class  UserInfoData
	{
        [DataMember(IsRequired = true)]
		public string id { get; set; }
        [DataMember(IsRequired = true)]
		public string name { get; set; }
        [DataMember(IsRequired = true)]
		public string email { get; set; }
        [DataMember(IsRequired = true)]
		public string plus_expiration_date { get; set; }
}

    [DataContract]
    public class UploadResponseData
    {
        [DataMember(IsRequired = true)]
        public string id { get; set; }

        [DataMember(IsRequired = true)]
        public string name { get; set; }

        [DataMember(IsRequired = true)]
        public string date_time_taken { get; set; }

        /// <summary>
        /// Non-empty values trigger ParseMedia; a null or empty value leaves signature at whatever
        /// it held before.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string media
        {
            get
            {
                return mediaStr;
            }
            set
            {
                mediaStr = value;

                if (!string.IsNullOrEmpty(mediaStr))
                {
                    ParseMedia();
                }
            }
        }

        /// <summary>
        /// Has no DataMember, so it is not serialized; it is filled only from media.
        /// </summary>
        public string signature
        {
            get;
            set;
        }

        /// <summary>
        /// Clears signature, then takes the 40 characters that follow a "signature=" marker found
        /// past position 0; without such a marker, signature stays empty.
        /// </summary>
        private void ParseMedia()
        {
            signature = string.Empty;

            int index = mediaStr.IndexOf(MediaHead);
            if (index > 0)
            {
                signature = mediaStr.Substring(index + MediaHead.Length, 40);
            }
        }

        private static string MediaHead = "signature=";
        private string mediaStr = string.Empty;
    }

    public class UserInfoDataWrapper
    {
        private UserInfoData mUserInfoData;
        private DateTime mExpireDateTime = DateTime.Now;

        public UserInfoDataWrapper(UserInfoData data)
        {
            mUserInfoData = data;
            // DateTime.Parse throws when plus_expiration_date is null or unparsable, so
            // construction fails then; the text is read with the current culture.
            mExpireDateTime = DateTime.Parse(data.plus_expiration_date);
        }

        public UserInfoData UserInfoData
        {
            get
            {
                return mUserInfoData;
            }
        }

        public DateTime ExpireDateTime
        {
            get
            {
                return mExpireDateTime;
            }
        }
    }

}
