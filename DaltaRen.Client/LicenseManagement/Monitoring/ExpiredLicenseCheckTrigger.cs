/*
 * Schedules the expired-license check. StartAsync runs the check once immediately and then starts
 * a one-minute auto-reset timer that fires OnTimer. OnTimer runs the check again only when the UTC
 * day has changed since the last run. m_LastRun is the state shared by the two paths, and
 * m_IsStarted keeps Start and Stop from acting twice. Dispose stops and releases the timer.
 */
using System;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using DaltaRen.Client.Common;
using DaltaRen.Contract.Logging;


namespace DaltaRen.Client.LicenseManagement.Monitoring
{
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IExpiredLicenseCheckTrigger))]
    class ExpiredLicenseCheckTrigger : IExpiredLicenseCheckTrigger, IDisposable
    {
        private readonly ITimerFactory m_TimerFactory;
        private readonly IExpiredLicenseChecker m_ExpiredLicenseChecker;
        private readonly ILogger m_Logger;
        private ITimer m_Timer;
        private bool m_IsStarted;
        private bool m_Disposed;
        private DateTime m_LastRun;

        [ImportingConstructor]
        public ExpiredLicenseCheckTrigger(ITimerFactory timerFactory, IExpiredLicenseChecker expiredLicenseChecker, ILoggerFactory loggerFactory)
        {
            m_TimerFactory = timerFactory;
            m_ExpiredLicenseChecker = expiredLicenseChecker;
            m_Logger = loggerFactory.GetLogger(typeof(ExpiredLicenseCheckTrigger));
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public async Task StartAsync()
        {
            if (m_IsStarted)
            {
                return;
            }
            // m_LastRun is set before the initial check, so timer ticks later on the same UTC day
            // skip the check.
            DateTime now = DateTime.UtcNow;
            m_LastRun = now;
            await m_ExpiredLicenseChecker.CheckAsync().ConfigureAwait(false);
            m_Logger.Debug("Initial expired license check completed");
            // 60,000 ms; the timer only polls, and the date comparison in OnTimer limits actual
            // checks to one per UTC day.
            m_Timer = m_TimerFactory.CreateTimer(TimeSpan.FromMinutes(1).TotalMilliseconds);
            m_Timer.Elapsed += OnTimer;
            m_Timer.AutoReset = true;
            m_Timer.Start();
            // Set only after the initial check and timer setup finish, so if the first check
            // throws the trigger stays unstarted.
            m_IsStarted = true;
        }

        public void Stop()
        {
            if (!m_IsStarted)
            {
                return;
            }
            m_Logger.Debug("Stopping timer");
            m_Timer.Stop();
            m_IsStarted = false;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (m_Disposed)
            {
                return;
            }
            if (disposing)
            {
                // Null-conditional because the timer exists only once StartAsync has completed its
                // initial check.
                m_Timer?.Stop();
                m_Timer?.Dispose();
            }
            m_Disposed = true;
        }

        private async void OnTimer(object sender, EventArgs e)
        {
            // try again, if last run was not on same day
            DateTime now = DateTime.UtcNow;
            if (m_LastRun.Date == now.Date)
            {
                m_Logger.Trace("Already ran today, skipping expired license check");
                return;
            }
            // The timer is stopped while the check runs so that further ticks cannot start
            // overlapping checks, and it is restarted once the check completes.
            m_Timer.Stop();
            m_LastRun = now;
            await m_ExpiredLicenseChecker.CheckAsync().ConfigureAwait(false);
            m_Timer.Start();
        }
    }
}
