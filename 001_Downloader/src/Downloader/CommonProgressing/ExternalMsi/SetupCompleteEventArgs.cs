/*
 * Carries the exit code of a finished setup run as an event payload; the value is set once in the
 * constructor and only read afterwards.
 */
using System;

namespace Downloader.CommonProgressing.ExternalMsi
{
    /// <summary>
    ///   Contains arguments for the SetupComplete event.
    /// </summary>
    public class SetupCompleteEventArgs : EventArgs
    {
        /// <summary>
        ///   Create a new instance of the SetupCompleteEventArgs class.
        /// </summary>
        public SetupCompleteEventArgs(int exitCode)
        {
            ExitCode = exitCode;
        }

        public int ExitCode { get; }
    }
}
