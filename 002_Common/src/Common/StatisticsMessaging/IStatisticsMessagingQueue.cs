namespace Common.StatisticsMessaging
{
    /// <summary>
    /// Dispatch and the typed Send* methods return bool for success; Send returns nothing.
    /// </summary>
    interface IStatisticsMessagingQueue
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
