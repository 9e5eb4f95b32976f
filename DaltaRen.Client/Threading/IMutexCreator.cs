/*
 * Creates a named mutex, optionally owned by the caller initially.
 */
namespace DaltaRen.Client.Threading
{
    internal interface IMutexCreator
    {
        IMutex CreateMutex(string mutexName, bool initiallyOwned);
    }
}
