/*
 * Declares a single asynchronous initialization entry point that takes no parameters.
 */
using System.Threading.Tasks;


namespace DaltaRen.Client.Bootstrapping
{
    internal interface IInitializableInitializer
    {
        Task InitializeAsync();
    }
}
