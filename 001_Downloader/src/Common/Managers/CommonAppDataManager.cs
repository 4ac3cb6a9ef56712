/*
 * Turns a downloaded file's name into a CommonAppData record, then fills that record's values into
 * URL templates. ParseCommonAppData first passes the name through
 * CleanFileNameFromDownloadingNumberEnding, which drops the extension and a trailing "(...)"
 * suffix. It then splits what is left with an underscore-based pattern. ParseTemplateUrl and
 * ParseTemplateImageUrl are extension methods on the parsed record. None of them throws for bad
 * input here: each logs the problem and returns null, an empty string or, for a null record in
 * ParseTemplateUrl, the template unchanged.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

using log4net;
using Common.Objects;

namespace Common.Managers
{
    public static class CommonAppDataManager
    {
        /// <summary>
        /// Парсинг имени файла из загрузки
        /// </summary>
        /// <param name="fileName">Имя файла</param>
        /// <returns>Информация о игре и ее источнике или null</returns>
        public static CommonAppData ParseCommonAppData(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                log.Error("'fileName' argument is null or empty");
                return null;
            }

            var filenameWithoutCounter = CleanFileNameFromDownloadingNumberEnding(fileName);
            log.Debug("Parse filename: '" + filenameWithoutCounter + "'.");

            // The appId group is lazy, so it stops as early as it can. For
            // "Game_com.x_y_site_123", "com.x" is tried first, but then "_site_123" fails the
            // tail. The match ends with appName "Game", appId "com.x_y", source "site" and
            // googleId "123". For "Game_app_42" the number becomes the source, and googleId is
            // empty.
            var regex = new Regex(@"^(?<appName>[^_]+)_(?<appId>.+?)_(?<source>[^_]+)(_(?<googleId>[0-9]+))?$");
            var matches = regex.Matches(filenameWithoutCounter);

            // The pattern is anchored at both ends, so there is either no match or exactly one.
            if (matches.Count == 0)
            {
                log.Error("Fail to parse filename template: '" + filenameWithoutCounter + "'");
                return null;
            }

            // When the optional googleId group does not take part in the match, its Value is an
            // empty string, not null.
            var commonAppData = new CommonAppData
            {
                GameTitle = matches[0].Groups["appName"].Value,
                AppId = matches[0].Groups["appId"].Value,
                Source = matches[0].Groups["source"].Value,
                GoogleAnalyticsId = matches[0].Groups["googleId"].Value
            };
            log.Debug("Common application parameters: GameTitle='" + commonAppData.GameTitle +
                "', AppId='" + commonAppData.AppId +
                "', Source='" + commonAppData.Source +
                "', GoogleAnalyticsId='" + commonAppData.GoogleAnalyticsId + "'");
            return commonAppData;
        }

        /// <summary>
        /// Path.GetFileNameWithoutExtension also drops any directory part. For example,
        /// "Game_app_src (2).exe" becomes "Game_app_src (2)", then "Game_app_src " after the cut at
        /// the last '(', and "Game_app_src" after Trim. Any text in parentheses at the end is
        /// removed, not only a number.
        /// </summary>
        private static string CleanFileNameFromDownloadingNumberEnding(string filename)
        {
            if (string.IsNullOrEmpty(filename))
                return filename;

            filename = Path.GetFileNameWithoutExtension(filename);
            if (filename[filename.Length - 1] == ')')
            {
                int counterStart = filename.LastIndexOf('(');
                if (counterStart >= 0)
                    return filename.Remove(counterStart, filename.Length - counterStart).Trim();
            }

            return filename;
        }

        /// <summary>
        /// Запарсить URL подставляем значения AppId и Source в URL. 
        /// </summary>
        /// <param name="commonAppData">Информация о игре и ее источнике.</param>
        /// <param name="url">URL-шаблон из JSON.</param>
        /// <returns>Обработанный URL-шаблон.</returns>
        public static string ParseTemplateUrl(this CommonAppData commonAppData, string url)
        {
            if (commonAppData == null)
            {
                log.Warn("'CommonAppData' is null.");
                return url;
            }

            if (string.IsNullOrEmpty(url))
            {
                log.Error("'Url' is null.");
                return string.Empty;
            }

            // Both replacements ignore case, so "{appid}" and "{SOURCE}" are replaced as well. The
            // braces are matched literally.
            return Regex.Replace(Regex.Replace(url, @"{AppId}", commonAppData.AppId, RegexOptions.IgnoreCase), "{Source}", commonAppData.Source, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Unlike ParseTemplateUrl, this returns an empty string for a null record and also
        /// requires a non-empty AppId. It leaves "{Source}" in place. For example,
        /// "img/{AppId}_{ImgWidth}x{ImgHeight}.png" with AppId "abc", 64 and 32 gives
        /// "img/abc_64x32.png".
        /// </summary>
        public static string ParseTemplateImageUrl(this CommonAppData commonAppData, string url, int width, int height)
        {
            if (commonAppData == null)
            {
                log.Error("'CommonAppData' is null.");
                return string.Empty;
            }

            if (string.IsNullOrEmpty(url))
            {
                log.Error("'url' is null.");
                return string.Empty;
            }

            if (string.IsNullOrEmpty(commonAppData.AppId))
            {
                log.Error("'AppId' is null.");
                return string.Empty;
            }

            return Regex.Replace(Regex.Replace(Regex.Replace(url, @"{AppId}", commonAppData.AppId, RegexOptions.IgnoreCase), "{ImgWidth}", width.ToString(), RegexOptions.IgnoreCase), "{ImgHeight}", height.ToString(), RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// The logger is named after the declaring class.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
