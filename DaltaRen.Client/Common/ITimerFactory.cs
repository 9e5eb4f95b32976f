/*
 * Declares creating an ITimer from a double interval value.
 */
namespace DaltaRen.Client.Common
{
    internal interface ITimerFactory
    {
        ITimer CreateTimer(double interval);
    }
}
