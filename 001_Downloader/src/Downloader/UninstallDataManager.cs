/*
 * Keeps a record, persisted as XML, of shortcut files with their app ids, executable names and one
 * taskbar URL. The constructor loads the file at the given path and falls back to an empty record
 * with empty lists when the path is empty, the file is missing or reading fails, so UninstallData
 * is not null after construction. The add and set methods change only the in-memory record.
 * Callers must call WriteData to persist those changes, and each write replaces the whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using Downloader.Cytarex;
using log4net;

namespace Downloader
{
    public class UninstallDataManager
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public UninstallData UninstallData { get; }

        public string UninstallDataPath { get; set; }

        /// <summary>
        /// Only WriteData takes this lock, so concurrent writes to the file are serialized; the add
        /// and set methods run without it.
        /// </summary>
        readonly object locker = new object();

        public UninstallDataManager(string uninstallDataPath)
        {
            UninstallDataPath = uninstallDataPath;
            // ReadData reads UninstallDataPath, so the path has to be assigned on the line before
            // this call.
            UninstallData = this.ReadData();

            if (UninstallData == null)
            {
                log.Info("Uninstall data is null. Creating new one.");
                UninstallData = new UninstallData() {Shortcuts = new List<Shortcut>(), ExeNames = new List<string>()};
            }
        }

        /// <summary>
        /// Returns null instead of throwing for an empty path, a missing file or any open or
        /// deserialization error; the constructor turns each null into an empty record.
        /// </summary>
        private UninstallData ReadData()
        {
            if (string.IsNullOrEmpty(UninstallDataPath))
            {
                log.Error("Uninstall data path is null.");
                return null;
            }

            if (!File.Exists(UninstallDataPath))
            {
                log.Info($"Uninstall data file '{UninstallDataPath}' not found.");
                return null;
            }

            log.Info($"Reading uninstall data by path '{UninstallDataPath}'.");

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(UninstallData));
                // The reader prohibits DTDs and has no resolver, so a document containing a
                // DOCTYPE throws, lands in the catch and yields null.
                using (FileStream stream = new FileStream(UninstallDataPath, FileMode.Open))
                using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    return (UninstallData) serializer.Deserialize(reader);
                }
            }
            catch (Exception e)
            {
                log.Error($"Can't read uninstall data by path '{UninstallDataPath}'.", e);
                return null;
            }
        }

        /// <summary>
        /// Serializes the entire current record over the file and reports success; any exception is
        /// logged and returned as false rather than rethrown.
        /// </summary>
        public bool WriteData()
        {
            log.Info($"Writing uninstall data by path '{UninstallDataPath}'.");

            lock (locker)
            {
                try
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(UninstallData));
                    // File.Create truncates an existing file before writing, and WriteThrough asks
                    // the OS to write through its cache to disk.
                    using (FileStream stream = File.Create(UninstallDataPath, 4096, FileOptions.WriteThrough))
                    {
                        serializer.Serialize(stream, UninstallData);
                    }

                    return true;
                }
                catch (Exception e)
                {
                    log.Error($"Can't write uninstall data by path '{UninstallDataPath}'.", e);
                    return false;
                }
            }
        }

        /// <summary>
        /// The duplicate check ignores case, so adding "C:\A.lnk" after "c:\a.lnk" is skipped and
        /// the first entry's AppId is kept.
        /// </summary>
        public void AddFileIfNotExists(string filePath, string appId)
        {
            if (!CheckIfFileExists(filePath))
            {
                UninstallData?.Shortcuts?.Add(new Shortcut() {FilePath = filePath, AppId = appId});
                log.Info($"Add shortcut path '{filePath}' to '{UninstallDataPath}'.");
            }
        }

        /// <summary>
        /// Exe names are compared with List.Contains, which is case-sensitive, so "App.exe" and
        /// "app.exe" are both kept.
        /// </summary>
        public void AddExeNameIfNotExists(string exeName)
        {
            if (!CheckIfExeNameExists(exeName))
            {
                UninstallData?.ExeNames?.Add(exeName);
                log.Info($"Add exe name '{exeName}' to '{UninstallDataPath}'.");
            }
        }

        /// <summary>
        /// Sets TaskbarUrl only while the current value is null or empty and returns whether it set
        /// it; a second call with a different URL returns false and changes nothing.
        /// </summary>
        public bool SetShortcutUrlIfNotExists(string shortcutUrl)
        {
            if (CheckIfShortcutUrlExists())
                return false;

            UninstallData.TaskbarUrl = shortcutUrl;
            log.Info($"Add url shortcut path '{shortcutUrl}' to '{UninstallDataPath}'.");

            return true;
        }

        /// <summary>
        /// Overwrites unconditionally; setting null or an empty string lets a later
        /// SetShortcutUrlIfNotExists call set a URL again.
        /// </summary>
        public void SetShortcutUrl(string shortcutUrl)
        {
            UninstallData.TaskbarUrl = shortcutUrl;
            log.Info($"Setting url shortcut path to '{shortcutUrl}'.");
        }

        /// <summary>
        /// Any exception during the scan, such as a stored entry with a null FilePath, is logged
        /// and reported as "not found", so the caller then adds the path.
        /// </summary>
        private bool CheckIfFileExists(string filePath)
        {
            try
            {
                // ToLower uses the current culture; a null record or list makes the expression
                // null, and "== true" turns that into false.
                return UninstallData?.Shortcuts?.Any(x => x.FilePath.ToLower() == filePath.ToLower()) == true;
            }
            catch (Exception e)
            {
                log.Error("Failed to checking existence of file in uninstall data.", e);
                return false;
            }
        }

        private bool CheckIfExeNameExists(string exeName)
        {
            try
            {
                // A null record or list gives null here, which "== true" maps to false.
                return UninstallData?.ExeNames?.Contains(exeName) == true;
            }
            catch (Exception e)
            {
                log.Error("Failed to checking existence of exe in uninstall data.", e);
                return false;
            }
        }

        private bool CheckIfShortcutUrlExists()
        {
            // An empty TaskbarUrl counts as unset, the same as null.
            return !string.IsNullOrEmpty(UninstallData?.TaskbarUrl);
        }
    }

    /// <summary>
    /// Root object written and read by XmlSerializer; its public read-write properties become the
    /// XML content.
    /// </summary>
    public class UninstallData
    {
        public List<Shortcut> Shortcuts { get; set; }

        public List<string> ExeNames { get; set; }

        public string TaskbarUrl { get; set; }
    }

    /// <summary>
    /// One recorded shortcut file together with the app id it was added with; the manager matches
    /// FilePath case-insensitively.
    /// </summary>
    public class Shortcut
    {
        public string AppId { get; set; }
        public string FilePath { get; set; }
    }
}
