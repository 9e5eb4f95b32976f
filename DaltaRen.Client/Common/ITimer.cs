/*
 * Declares a disposable timer with an Elapsed event, an AutoReset flag, an Interval, and Start and
 * Stop control.
 */
using System;


namespace DaltaRen.Client.Common
{
    internal interface ITimer : IDisposable
    {
        event EventHandler Elapsed;


        bool AutoReset { get; set; }

        double Interval { get; set; }


        void Start();

        void Stop();
    }
}
