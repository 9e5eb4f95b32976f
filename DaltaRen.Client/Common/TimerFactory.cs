namespace DaltaRen.Client.Common
{
    using global::System.ComponentModel.Composition;

    using DaltaRen.Client.Common;

    /// <summary>
    /// Shared policy means one factory per container. Each call still returns a new, unstarted
    /// timer.
    /// </summary>
    [Export(
        typeof(ITimerFactory))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class TimerFactory : ITimerFactory
    {
        public ITimer CreateTimer(double interval)
        {
            return new TimerWrapper(interval);
        }
    }
}
