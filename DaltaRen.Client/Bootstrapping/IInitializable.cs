/*
 * Declares an asynchronously initialized component that carries an integer Priority.
 */
using System.Threading.Tasks;


namespace DaltaRen.Client.Bootstrapping
{
    internal interface IInitializable
    {
        int Priority { get; }


        Task InitializeAsync();
    }
}
