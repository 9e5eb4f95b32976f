/*
 * Runs the asynchronous initialization of every imported IInitializable one after another, highest
 * Priority first, awaiting each before starting the next.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using ComponentModel = System.ComponentModel;

namespace DaltaRen.Client.Bootstrapping
{
    using Composition = System.ComponentModel.Composition;

    //---------------------------------------------------------------------------
    /// <summary>
    /// Initializes the objects that are implementing the IInitializable interface.
    /// </summary>
    [Composition.Export(typeof(IInitializableInitializer))]
    [Composition.PartCreationPolicy(Composition.CreationPolicy.Shared)]
    internal class InitializableInitializer : IInitializableInitializer
    {
        private readonly IEnumerable<IInitializable> initializable;

        //-----------------------------------------------------------------------
        [Composition.ImportingConstructor]
        public InitializableInitializer(
            [Composition.ImportMany]
            IEnumerable<IInitializable> initializable)
        {
            this.initializable = initializable;
        }

        //-----------------------------------------------------------------------
        public async Task InitializeAsync()
        {
            // OrderByDescending is stable, so items with equal Priority keep the order the import
            // yields them; priorities 1, 10 and 5 run as 10, 5, 1.
            foreach (var initializableObject in this.initializable.OrderByDescending(x => x.Priority))
            {
                // Awaiting inside the loop means a fault stops the sequence and leaves later items
                // uninitialized; ConfigureAwait(false) lets continuations run without the captured
                // context.
                await initializableObject.InitializeAsync().ConfigureAwait(false);
            }
        }
    }
}
