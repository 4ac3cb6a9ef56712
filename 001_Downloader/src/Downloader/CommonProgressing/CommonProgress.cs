using System;
using System.Reflection;
using CommonProgressing;
using log4net;

namespace Downloader.CommonProgressing
{
    /// <summary>
    /// The "Progressing" IPC endpoint: each call of an external installer or the Communicator goes
    /// on to the ProgressDispatcher.
    /// </summary>
    public class CommonProgress : MarshalByRefObject, ICommonProgress
    {
        private static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        public void SetProgressValue(int value, int source)
        {
            log.Debug($"Progress {value} from {(CommonProgressSource)source}.");
            ProgressDispatcher.Instance.Update(value);
        }

        public void ProgressComplete()
        {
            ProgressDispatcher.Instance.Complete();
        }

        public void Hide()
        {
            ProgressDispatcher.Instance.Hide();
        }

        public void CollectErrorReports()
        {
            ProgressDispatcher.Instance.CollectErrorReports();
        }
    }
}
