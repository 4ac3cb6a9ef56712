/*
 * Fetches update metadata and reads installed Windows Installer products. GetMsiUrl downloads a
 * JSON document and copies its two download URLs and parsed version into an UpdateData object; on
 * any failure it reports through SilentMessageBox and returns null. SilentMessageBox is one shared
 * instance whose IsQuietMode flag decides whether warnings and errors go only to the log or also
 * open a modal dialog. MsiInterop calls msi.dll to list installed products, keep those whose name
 * matches exactly, and read the version string of the first match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text;
using System.Windows.Forms;
using log4net;
using Newtonsoft.Json.Linq;

namespace Downloader.Helpers
{
    /// <summary>
    /// Static utility helper that provides access to platform comunication requests
    /// </summary>
    public class MsiHelper
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Equals a parsed "0.0", so a document that states version 0.0 cannot be told apart from a
        /// version that failed to parse.
        /// </summary>
        public static readonly Version VersionZero = new Version();

        public static Objects.UpdateData GetMsiUrl(string url, bool isSilentMode)
        {
            log.Info("Getting MSI download url from: " + url);
            var updateData = new Objects.UpdateData();
            try
            {
                // The random query value makes successive request URLs differ in most calls, for
                // example url?q=12345.
                byte[] response = new WebClient().DownloadData(url + "?q=" + new Random().Next());
                using (var ms = new MemoryStream(response))
                {
                    using (var sr = new StreamReader(ms))
                    {
                        string txtJson = sr.ReadToEnd();
                        var jsonObj = JObject.Parse(txtJson);
                        // A missing key yields a null string here rather than an exception, and a
                        // missing version then becomes VersionZero through ParseVersion.
                        updateData.DownloadUrl = (string)jsonObj["downloadUrl"];
                        updateData.DownloadUrlx86 = (string)jsonObj["downloadUrlx86"];
                        updateData.Version = ParseVersion((string)jsonObj["version"]);
                    }
                }
            }
            catch (Exception ex)
            {
                // Network, read and JSON errors all end here, so callers must treat null as
                // failure; the dialog appears only when quiet mode is off.
                log.Error("Can't get json on address: '" + url + "'.", ex);
                SilentMessageBox.Instance.ShowError(log, "Can't get json on address: " + url + Environment.NewLine + "Reason:" + Environment.NewLine + ex.Message);
                return null;
            }
            return updateData;
        }

        public static Version ParseVersion(string input)
        {
            try
            {
                // Version needs two to four dot-separated numbers: "1.2.3" parses, while "1",
                // "abc" or null throw and give VersionZero.
                return new Version(input);
            }
            catch (Exception)
            {
                log.Warn("Can't parse '" + input + "'. Wrong version in json.");
                return VersionZero;
            }
        }

    }

    public class SilentMessageBox
    {

        public static readonly SilentMessageBox Instance = new SilentMessageBox();

        public bool IsQuietMode { get; set; }

        public bool ShowWarn(ILog log, string text)
        {
            log.Warn(text);
            // The && short-circuit means quiet mode never opens a dialog and returns false, while
            // otherwise the result is true only when the box returns OK.
            return IsQuietMode == false && MessageBox.Show(text, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning) == DialogResult.OK;
        }

        public bool ShowError(ILog log, string text)
        {
            log.Error(text);
            return IsQuietMode == false && MessageBox.Show(text, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error) == DialogResult.OK;
        }
    }


    /// <summary>
    /// Wrapper around MSI Interop.
    /// </summary>
    [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
    public sealed class MsiInterop
    {

        #region MSI Wrapper

        public const int MsiNullInteger = unchecked((int)0x80000000);
        public const uint MessageTypeMask = 0xFF000000;

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        public static extern MsiError MsiGetProductInfo(string product, string property, StringBuilder value, ref uint valueSize);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiGetProductInfoEx(string product, string userSid, int context, string property, [Out] StringBuilder valueBuf, ref int len);

        [DllImport("msi.dll")]
        private static extern int MsiEnumProducts(int iProductIndex, StringBuilder lpProductBuf);

        [DllImport("msi.dll")]
        private static extern int MsiEnumRelatedProducts(string productCode, int reserved, int iProductIndex, StringBuilder lpProductBuf);


        public static string[] GetProductCode(string name)
        {
            List<string> InstalledProducts = new List<string>();
            StringBuilder sbProductCode = new StringBuilder(4096);
            int iIndex = 0;

            // Indices must start at 0 and rise by one; the loop ends at the first nonzero return,
            // which includes running out of products.
            while (MsiEnumProducts(iIndex++, sbProductCode) == 0)
            {
                // Reset on each pass because the call overwrites it with the length of the name it
                // read.
                uint bufSize = 512;
                StringBuilder sbProdName = new StringBuilder((int)bufSize);
                MsiGetProductInfo(sbProductCode.ToString(), "ProductName", sbProdName, ref bufSize);
                // Exact, case-sensitive match; several product codes can share one name, so all
                // are collected, and no match gives an empty array.
                if (sbProdName.ToString() == name)
                {
                    InstalledProducts.Add(sbProductCode.ToString());
                }
            }
            return InstalledProducts.ToArray();
        }
        #endregion

        public static string GetProductVersion(String name)
        {
            String currentVersion = string.Empty;
            StringBuilder buf = new StringBuilder(2048);
            uint sz = 2048;
            var productCodes = GetProductCode(name);
            if (productCodes.Length > 0)
            {
                // Only the first matching code is asked, and with no match or a failed call the
                // result stays an empty string.
                if (MsiGetProductInfo(productCodes[0], "VersionString", buf, ref sz) == 0)
                {
                    currentVersion = buf.ToString();
                }
            }

            return currentVersion;
        }



    }

}
