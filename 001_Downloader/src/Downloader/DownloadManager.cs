/*
 * Queues files on one CytarexDownloader, keeps per-file state in a dictionary keyed by URL, and
 * reports combined progress and a single completion event. StartDownloadAsync subscribes to the
 * downloader's events and queues the installer, MSI, JSON and icon files that the environment and
 * app data call for. It then snapshots every queued file's ManualResetEvent into an array and
 * returns a handle wrapping that array. Downloader callbacks update the dictionary under its lock.
 * Each completion sets its file's event, and the first caller that finds all events set raises
 * DownloadCompleted, with an interlocked flag making sure this happens once. Files queued after
 * the snapshot are not part of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Common.StatisticsMessaging;
using Microsoft.Win32;
using log4net;
using System.IO;
using Common.Objects;
using Common.Utils;
using Downloader.Cytarex;
using Downloader.Objects;

namespace Downloader
{
	/// <summary>
	/// Copies of the manager's combined figures, taken after each per-file update.
	/// </summary>
	public class DownloadManagerProgressChangedEventArgs : EventArgs
	{
		public long TotalBytes { get; set; }

		public long DownloadedBytes { get; set; }

		public long ElapsedMs { get; set; }

		/// <summary>
		/// Оставшееся время загрузки, в мс
		/// </summary>
		public long? RemainingMs { get; set; }
		
		/// <summary>
		/// The sum of the one-minute mean rates of unfinished files. It stays null until the first
		/// measurement.
		/// </summary>
		public long? Bandwidth { get; set; }
	}

	/// <summary>
	/// Holds one result per queued file, in dictionary order. The list is empty when nothing was
	/// queued.
	/// </summary>
	public class DownloadManagerCompletedEventArgs : EventArgs
	{
		public List<DownloadResult> Results { get; set; }			
	}

	public class DownloadManager
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);				

		private readonly Statistics stats;
		private readonly StartupData startupData;
		private readonly EnvironmentData envData;
		private readonly ApplicationData applicationData;
		private readonly PlayStoreData playStoreData;
		private readonly string msiUrl;
		private readonly string dotnetUrl;

		/// <summary>
		/// Mutex'ы отслеживающие работу потоков загрузки
		/// </summary>
		private WaitHandle[] mutexes;

		/// <summary>
		/// Mutex'ы отслеживающие событие получения размера файла
		/// </summary>
		private WaitHandle[] fileInfoReceivedMutexes;

		/// <summary>
		/// Set to 1 by the one call that raises DownloadCompleted for the queued files.
		/// </summary>
		private int downloadCompletedRaised;
				
		/// <summary>
		/// Событие, возникающее при изменении состояния процесса загрузки файлов
		/// </summary>
		public EventHandler<DownloadManagerProgressChangedEventArgs> ProgressChanged;

		/// <summary>
		/// Событие, возникающее при окончании загрузки файла
		/// </summary>
		public EventHandler<DownloadManagerCompletedEventArgs> DownloadCompleted;

		/// <summary>
		/// Per-file state, written only under lock(downloads). Mutex is set when the file
		/// completes, and FileInfoReceivedMutex is set when the downloader reports the file's info.
		/// </summary>
		private class DownloadInfo
		{
			internal DownloadResult DownloadResult { get; set; }
			internal long FileLength { get; set; }
			internal long DownloadedBytes { get; set; }
			internal long ElapsedMs { get; set; }
			internal long Bandwidth { get; set; }

			internal Status DownloadCompleteStatus { get; set; }
			internal ManualResetEvent Mutex { get; set; }
			internal ManualResetEvent FileInfoReceivedMutex { get; set; }
		}

		/// <summary>
		/// Предоставляет интерфейс для ожидания окончания работы всех загрузок
		/// </summary>
		public class DownloadManagerWaitHandle
		{
			/// <summary>
			/// The snapshot taken by StartDownloadAsync. It is null if that method failed before
			/// building the snapshot.
			/// </summary>
			internal WaitHandle[] Mutexes { get; set; }

			public int NumberOfDownloads
			{
				get { return Mutexes?.Length ?? 0; }
			}

			public bool Wait()
			{
				return Wait(Timeout.Infinite);
			}

			/// <summary>
			/// A null or empty set counts as already finished and returns true at once. Otherwise
			/// the call returns false if the timeout expires, and Wait(0) only tests the state.
			/// </summary>
			public bool Wait(int millisecondsTimeout)
			{
				return Mutexes == null || Mutexes.Length == 0 || WaitHandle.WaitAll(Mutexes, millisecondsTimeout);
			}
		}

		/// <summary>
		/// startupData must not be null, because RetryCount is read here. Downloader exceptions are
		/// logged and sent to statistics.
		/// </summary>
		public DownloadManager(Statistics stats, StartupData startupData, EnvironmentData envData, ApplicationData applicationData, PlayStoreData playStoreData, string msiUrl, string dotnetUrl)
		{
			this.stats = stats;
			this.startupData = startupData;
			this.envData = envData;
			this.applicationData = applicationData;
			this.msiUrl = msiUrl;
			this.dotnetUrl = dotnetUrl;
			this.playStoreData = playStoreData;

			downloader.MaxTriesCount = startupData.RetryCount;
			downloader.ExceptionThrown += (sender, args) =>
			{
				log.Fatal("Unhandled exception occured in downloader module", args.Exception);
				stats.SendException(args.Exception);
			};
		}
		
		/// <summary>
		/// Makes sure DownloadProcessBegin is logged once, on the first queued file.
		/// </summary>
		private bool downloadStarted;

		/// <summary>
		/// Путь к папке, где будут храниться скачанные файлы
		/// </summary>
		public string DownloaderPath { get; } = Path.Combine(UsersPathUtility.GetLoggedUserLocalApplicationDataTempPath(), "MobiGame_temp");

		/// <summary>
		/// This value and the next four are recomputed in the progress and bandwidth handlers.
		/// </summary>
		public long TotalBytes { get; private set; }

		public long DownloadedBytes { get; private set; }

		public long ElapsedMs { get; private set; }

		public long? RemainingMs { get; private set; }
		
		public long? Bandwidth { get; private set; }

		/// <summary>
		/// A single downloader is shared by all queued files.
		/// </summary>
		private readonly CytarexDownloader downloader = new CytarexDownloader(true);
		/// <summary>
		/// Keyed by URL. Queuing the same URL twice makes Add throw; AddFileToDownload catches
		/// that, and the second download is never started.
		/// </summary>
		private readonly Dictionary<string, DownloadInfo> downloads = new Dictionary<string, DownloadInfo>();
		
		/// <summary>
		/// An empty uri or target path, or a file already on disk, skips the download. If the
		/// existence check itself throws, the error is reported and the download still goes ahead.
		/// </summary>
		public void AddFileToDownloadIfNotExists(string uri, string file, string type, Status statusBegin, Status statusEnd)
		{
			if (string.IsNullOrEmpty(uri))
			{
				log.Info("Uri is empty for " + type + ". This can be misconfiguration of game json file. Skip to download file.");
				return;
			}
			if (string.IsNullOrEmpty(file))
			{
				log.Error("Destination file can't be empty for path " + uri + ". Can't run application");
				return;
			}
			try
			{
				if (File.Exists(file))
				{
					log.Debug(file + " already exists. Skipping download.");
					return;
				}
			}
			catch (Exception e)
			{
				log.Warn("Can't check if file exist or not " + file, e);
				stats.SendException(e);
			}
			AddFileToDownload(uri, file, type, statusBegin, statusEnd);
		}

		public void AddFileToDownload(string uri, string type, Status statusBegin, Status statusEnd)
		{
			AddFileToDownload(uri, Path.Combine(DownloaderPath, new Uri(uri).Segments.Last()), type, statusBegin, statusEnd);
		}

		public void AddFileToDownload(string uri, string file, string type, Status statusBegin, Status statusEnd)
		{
			try
			{
				if (!downloadStarted)
				{
					stats.ActionLog(Status.DownloadProcessBegin);
					downloadStarted = true;
				}
				log.Info("Add " + type + " into download queue.");
				// The entry is added before DownloadAsync is called, so callbacks can find it by
				// URL. The lock is the same one the callbacks take.
				lock (downloads)
					downloads.Add(uri, new DownloadInfo
					{
						DownloadCompleteStatus = statusEnd,
						FileInfoReceivedMutex = new ManualResetEvent(false),
						Mutex = new ManualResetEvent(false),
					});
				stats.ActionLog(statusBegin);
				downloader.DownloadAsync(uri, file, 4);
			}
			catch (Exception e)
			{
				log.Error("Can't add file to download", e);
				stats.SendException(e);
			}
		}

		/// <summary>
		/// Blocks with no timeout until every handle in the snapshot is set.
		/// </summary>
		public void WaitDownloadComplete(DownloadManagerWaitHandle handle)
		{
			// handle.Mutexes is null when StartDownloadAsync failed early; there is nothing to wait for.
			if (handle?.Mutexes != null && handle.Mutexes.Length != 0)
				WaitHandle.WaitAll(handle.Mutexes);
		}

		public DownloadManagerWaitHandle StartDownloadAsync()
		{
		    try
		    {
                //проверить наличие папки для скачивания
                if (!Directory.Exists(DownloaderPath))
                    Directory.CreateDirectory(DownloaderPath);

                // The handlers are attached before the built-in files are queued, so no events for
                // those files are missed.
                downloader.ProgressChanged += Downloader_ProgressChanged;
                downloader.DownloadCompleted += Downloader_DownloadCompleted;
                downloader.BandwidthMeasured += Downloader_BandwidthMeasured;

                downloader.FileInfoReceived += (sender, args) =>
                {
                    lock (downloads)
                    {
                        var info = downloads[args.DownloadFileInfo.FileUrl];
                        info.FileInfoReceivedMutex.Set();
                    }
                };

                // The .NET installer is queued only when 4.5.1 is missing, and the MSI only when
                // the emulator needs an update. Both are saved under DownloaderPath.
                if (!envData.SysInfo.HasDotNetFramework451)
                {
                    stats.ActionLog(Status.DownloaderDotNetInstallationRequired);
                    AddFileToDownload(dotnetUrl, ".NET", Status.DownloaderDotNetStartDownloading, Status.DownloaderDotNetCompleteDownloading);
                }

                if (envData.EmulatorNeedsUpdate)
                    AddFileToDownload(msiUrl, "MSI", Status.DownloadMsiBegin, Status.CompleteMobiGameLauncherMSIDownload);

                if (applicationData != null)
                {
                    AddFileToDownloadIfNotExists(startupData.GameJsonUrl, startupData.GameJsonFilePath, "Application JSON", Status.DownloadJsonBegin, Status.DownloadJsonEnd);
                    // For example, ApkPackageName "com.game" with an icon ".../icon.png" is saved
                    // as "com.game.icon.png" in LocalAppDataPath.
                    var iconFilePath = Path.Combine(startupData.LocalAppDataPath, $"{applicationData.ApkPackageName}.icon{Path.GetExtension(applicationData.IconUrl)}");
                    AddFileToDownloadIfNotExists(applicationData.IconUrl, iconFilePath, "Application icon", Status.DownloadIcoBegin, Status.DownloadIcoEnd);
                }

                if (playStoreData != null)
                {
                    AddFileToDownloadIfNotExists(startupData.PlaystoreJsonUrl, startupData.PlaystoreJsonFilePath, "Playstore JSON", Status.DownloadJsonBegin, Status.DownloadJsonEnd);
                    var playStoreIconFilePath = Path.Combine(startupData.LocalAppDataPath, $"playstore.icon{Path.GetExtension(playStoreData.IconUrl)}");
                    AddFileToDownloadIfNotExists(playStoreData.IconUrl, playStoreIconFilePath, "PlayStore icon", Status.DownloadIcoBegin, Status.DownloadIcoEnd);
                }

                // The snapshot is taken under the lock. Files queued later are absent from both
                // arrays.
                lock (downloads)
                {
                    mutexes = downloads.Values.Select(x => x.Mutex).ToArray();
                    fileInfoReceivedMutexes = downloads.Values.Select(x => x.FileInfoReceivedMutex).ToArray();
                }

                // Nothing was queued, or every file completed before the array was built (their
                // handlers then skipped the all-complete check), so the completion event is raised
                // here on a background thread, and the caller still gets a callback.
                if (mutexes.Length == 0 || WaitHandle.WaitAll(mutexes, 0) && Interlocked.Exchange(ref downloadCompletedRaised, 1) == 0)
                {
                    // Raising the event on a background thread keeps subscriber code off the
                    // caller's thread, and this thread does not keep the process alive at exit.
                    new Thread(RaiseDownloadCompleted)
                    {
                        IsBackground = true
                    }.Start();
                }
            }
		    catch (Exception e)
		    {
		        log.Error("StartDownloadAsync error", e);
		        stats.SendException(e);
		    }
		    // A handle is returned even after a failure; its Mutexes may then be null.
		    return new DownloadManagerWaitHandle
			{
				Mutexes = mutexes
			};
		}
						
		/// <summary>
		/// An unknown URL throws KeyNotFoundException, which is caught and logged below. In the
		/// sum, a file that has not reported progress yet has 0 of 0 bytes, counts as finished and
		/// is left out. For example, A finished at 100 of 100 bytes with 200/s and B unfinished
		/// with 50/s give a total of 50.
		/// </summary>
		private void Downloader_BandwidthMeasured(object sender, BandwidthEventArgs e)
		{
			try
			{
				lock (downloads)
				{
					downloads[e.Bandwidth.FileUrl].Bandwidth = e.Bandwidth.Mean1Minute;
					//скорость складывается только для файлов, которые загружаются в данный момент
					Bandwidth = downloads.Where(x => x.Value.DownloadedBytes != x.Value.FileLength).Sum(x => x.Value.Bandwidth);
				}
			}
			catch (Exception ex)
			{
				log.Error("Error during measurement bandwidth", ex);
				stats.SendException(ex);
			}
		}

		/// <summary>
		/// TotalBytes sums only the lengths reported so far, so it can grow as more files report.
		/// ElapsedMs takes the largest per-file value, since the files download together.
		/// RemainingMs assumes a steady rate: 1000 total bytes, 250 downloaded and 2000 ms elapsed
		/// give 1000*2000/250-2000 = 6000 ms.
		/// </summary>
		private void Downloader_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			try
			{
				lock (downloads)
				{
					//обновить данные о скачивании
					var info = downloads[e.FileUrl];
					info.FileLength = e.FileLength;
					info.DownloadedBytes = e.Progress;
					info.ElapsedMs = e.ElapsedMs;

					//обновляем общие показатели
					TotalBytes = downloads.Sum(x => x.Value.FileLength);
					DownloadedBytes = downloads.Sum(x => x.Value.DownloadedBytes);
					ElapsedMs = downloads.Max(x => x.Value.ElapsedMs);
					if (DownloadedBytes > 0)
						RemainingMs = TotalBytes * ElapsedMs / DownloadedBytes - ElapsedMs;
				}

				// The event is raised outside the lock, so handlers do not run while holding it.
				ProgressChanged?.Invoke(this, new DownloadManagerProgressChangedEventArgs
				{
					DownloadedBytes = DownloadedBytes,
					TotalBytes = TotalBytes,
					ElapsedMs = ElapsedMs,
					RemainingMs = RemainingMs,
					Bandwidth = Bandwidth,
				});
			}
			catch (Exception ex)
			{
				log.Error("Error during progress changed", ex);
				stats.SendException(ex);
			}
		}

		private void Downloader_DownloadCompleted(object sender, DownloadCompletedEventArgs e)
		{
			try
			{
				DownloadInfo info;
				lock (downloads)
				{
					info = downloads[e.Result.FileUrl];
					info.DownloadResult = e.Result;
				}

				// The result is stored before the event is set, so whoever sees every event set
				// reads a complete set of results.
				stats.ActionLog(info.DownloadCompleteStatus);
				info.Mutex.Set();

				// A zero timeout only tests the state. When the last files finish close together,
				// more than one call can see all handles set; only the first raises the event.
				if (mutexes != null && WaitHandle.WaitAll(mutexes, 0) && Interlocked.Exchange(ref downloadCompletedRaised, 1) == 0)
				{
					// The event is raised synchronously on the thread that delivered the last
					// completion.
					RaiseDownloadCompleted();
				}
			}
			catch (Exception ex)
			{
				log.Error("Error during download completed", ex);
				stats.SendException(ex);
			}
		}

		/// <summary>
		/// Results are copied under the lock, and the event is invoked outside it.
		/// </summary>
		private void RaiseDownloadCompleted()
		{
			List<DownloadResult> results;
			lock (downloads)
				results = downloads.Values.Select(x => x.DownloadResult).ToList();

			DownloadCompleted?.Invoke(this, new DownloadManagerCompletedEventArgs
			{
				Results = results
			});
		}			
	}
}
