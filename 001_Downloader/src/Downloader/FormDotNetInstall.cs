/*
 * A dialog for a failed .NET Framework setup. It offers a link to the address in the DotNetUrl app
 * setting and reports OK however it is closed.
 */
using System;
using System.Windows.Forms;
using System.Configuration;
using Downloader.Helpers;

namespace Downloader
{
    public partial class FormDotNetInstall : Form
    {
        private string DotNetUrl
        {
            get;
            set;
        }

        public FormDotNetInstall()
        {
            InitializeComponent();

            this.DotNetUrl = ConfigurationManager.AppSettings["DotNetUrl"];
        }

        private void FormDotNetInstall_FormClosing(object sender, FormClosingEventArgs e)
        {
            DialogResult = DialogResult.OK;
        }

        private void llbDownloadLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            DialogResult = DialogResult.OK;

            if (!string.IsNullOrEmpty(DotNetUrl))
            {
                // The empty quoted pair is the window title for start. Quotes inside the URL
                // become %22, so the whole URL stays one quoted argument.
                RunAsUser.RunAsDesktopUser(@"C:\Windows\System32\cmd.exe", @" /c start """" """ + DotNetUrl.Replace("\"", "%22") + @"""", null, false);
            }
            Close();
        }
    }
}
