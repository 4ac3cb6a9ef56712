/*
 * Serializable base settings for an application: a terms-of-service flag and URL, an inactive
 * flag, and image, video and JSON URLs, extended by PlayStoreData.
 */
using System;

namespace Common.Objects
{
    [Serializable]
    public class ApplicationDataBase
    {
        public bool TermsOfServiceEnabled { get; set; }
        public string TermsOfServiceUrl { get; set; }
        public bool Inactive { get; set; }

        public string IconUrl { get; set; }
        public string UrlJson { get; set; }
        public string LoginScreenPicture { get; set; }
        public string GameIntroVideoUrl { get; set; }

        public string DownloaderImageUrl { get; set; }
    }
}
