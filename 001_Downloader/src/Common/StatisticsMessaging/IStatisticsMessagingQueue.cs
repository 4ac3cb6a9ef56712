/*
 * Contract for a statistics message queue with Start and Stop, a generic Dispatch and Send, and
 * one typed send per message kind; every method but Start, Stop and Send returns a bool.
 */
namespace Common.StatisticsMessaging
{
    internal interface IStatisticsMessagingQueue
    {
        void Start();

        void Stop();

        bool Dispatch(IStatisticsMessage message);

        void Send(IStatisticsMessage message);

        bool SendAction(ActionMessage message);

        bool SendInstallApp(InstallAppMessage message);

        bool SendException(ExceptionMessage message);

        bool SendActivity(ActivityMessage message);

        bool SendSysInfo(SysInfoMessage message);
    }
}
