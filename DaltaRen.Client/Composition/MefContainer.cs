namespace DaltaRen.Client.Composition
{
    using global::System.Collections.Generic;
    using global::System.ComponentModel.Composition.Primitives;
    using global::System.ComponentModel.Composition.Hosting;

    /// <summary>
    /// Defines a mef container based on the mef composition container.
    /// </summary>
    internal class MefContainer : IocContainer
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MefContainer"/> class.
        /// </summary>
        /// <param name="catalog">The catalog to scan.</param>
        public MefContainer(ComposablePartCatalog catalog)
        {
            this.InitializeContainer(catalog);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MefContainer" /> class.
        /// </summary>
        /// <param name="searchPath">Search path.</param>
        /// <param name="assemblyNames">Specific assemblies.</param>
        public MefContainer(string searchPath, IEnumerable<string> assemblyNames)
        {
            this.InitializeContainer(searchPath, assemblyNames);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MefContainer"/> class.
        /// </summary>
        /// <param name="compositionContainer">The composition container.</param>
        public MefContainer(CompositionContainer compositionContainer)
        {
            // The caller's container is reused. This wrapper is registered only when no
            // ICompositionContainer export exists yet; a second export would make single-value
            // lookups of that contract throw.
            this.Container = compositionContainer;
            if (this.Container.GetExportedValueOrDefault<ICompositionContainer>() == null)
            {
                this.ComposeExportedValue<ICompositionContainer>(this);
            }
        }

        /// <summary>
        /// Composes the MEF container.
        /// </summary>
        /// <param name="catalog">The catalog.</param>
        private void InitializeContainer(ComposablePartCatalog catalog)
        {
            // The true argument makes the container thread-safe for concurrent composition and
            // lookups.
            this.Container = new CompositionContainer(catalog, true);
            // Lets parts import ICompositionContainer and receive this wrapper.
            this.ComposeExportedValue<ICompositionContainer>(this);
        }

        /// <summary>
        /// Composes the MEF container.
        /// </summary>
        /// <param name="searchPath">The search path.</param>
        /// <param name="assemblyNames">The assembly names to search for.</param>
        private void InitializeContainer(string searchPath, IEnumerable<string> assemblyNames)
        {
            // Each assembly name becomes a file pattern searched in searchPath's top directory
            // only. For example, two names give two criteria for the same folder.
            string searchPattern = null;
            var criterias = new List<DirectorySearchCriteria>();

            foreach (string assemblyName in assemblyNames)
            {
                searchPattern = assemblyName;
                criterias.Add(new DirectorySearchCriteria(searchPath, searchPattern, global::System.IO.SearchOption.TopDirectoryOnly));
            }

            this.Container = ComposerFactory.Create(criterias.ToArray());
            this.ComposeExportedValue<ICompositionContainer>(this);
        }
    }
}
