namespace DaltaRen.Client.Composition
{
    using System;
    using global::System.Collections.Generic;
    using global::System.ComponentModel.Composition;
    using global::System.ComponentModel.Composition.Hosting;

    /// <summary>
    /// Defines an object container base class.
    /// </summary>
    public abstract class IocContainer : ICompositionContainer, IDisposable
    {
        /// <summary>
        /// Gets or sets the compositon container.
        /// </summary>
        public CompositionContainer Container { get; protected set; }

        /// <summary>
        /// Composes the exported value.
        /// </summary>
        /// <typeparam name="T">The generic type of the exported value.</typeparam>
        /// <param name="exportedValue">The exported value.</param>
        public void ComposeExportedValue<T>(T exportedValue)
        {
            // The contract is taken from T, not from the runtime type. For example,
            // ComposeExportedValue<ICompositionContainer>(this) registers the object only under
            // that interface.
            AttributedModelServices.ComposeExportedValue(this.Container, exportedValue);
        }

        /// <summary>
        /// Composes the exported value.
        /// </summary>
        /// <typeparam name="T">The generic type of the exported value.</typeparam>
        /// <param name="contractName">The name of the contract.</param>
        /// <param name="exportedValue">The exported value.</param>
        public void ComposeExportedValue<T>(string contractName, T exportedValue)
        {
            // Same as above, but registered under the given contract name instead of the one
            // derived from T.
            AttributedModelServices.ComposeExportedValue(this.Container, contractName, exportedValue);
        }

        /// <summary>
        /// Get an exported value from the container.
        /// </summary>
        /// <typeparam name="T">The generic type of the exported value.</typeparam>
        /// <returns>The exported value.</returns>
        public IEnumerable<T> GetExportedValues<T>()
        {
            // Returns an empty sequence when nothing matches, rather than throwing.
            return this.Container.GetExportedValues<T>();
        }

        /// <summary>
        /// Gets the exported values.
        /// </summary>
        /// <typeparam name="T">The specific type to get the values for.</typeparam>
        /// <param name="contractName">The specific contract.</param>
        /// <returns>the exported values in mef.</returns>
        public IEnumerable<T> GetExportedValues<T>(string contractName)
        {
            return this.Container.GetExportedValues<T>(contractName);
        }

        /// <summary>
        /// Composes the parts for the given objects.
        /// </summary>
        /// <param name="attributedParts">The parts which should be composed.</param>
        public void ComposeParts(params object[] attributedParts)
        {
            // Satisfies the imports of the given objects and adds them to the container. It throws
            // a CompositionException when an import cannot be satisfied.
            AttributedModelServices.ComposeParts(this.Container, attributedParts);
        }

        /// <summary>
        /// Get an exported value from the container.
        /// </summary>
        /// <typeparam name="T">The generic type of the exported value.</typeparam>
        /// <returns>The exported value</returns>
        public T GetExportedValue<T>()
        {
            // Throws ImportCardinalityMismatchException when zero exports or more than one export
            // match T.
            return this.Container.GetExportedValue<T>();
        }

        /// <summary>
        /// Get an exported value with given name from the container.
        /// </summary>
        /// <typeparam name="T">The exported value.</typeparam>
        /// <param name="contractName">The type name.</param>
        /// <returns>The exported value.</returns>
        public T GetExportedValue<T>(string contractName)
        {
            // Same cardinality rule as above, applied to the named contract.
            return this.Container.GetExportedValue<T>(contractName);
        }

        /// <summary>
        /// Get an exported value and meta information of given type from the container.
        /// The type must support an interface with the value name.
        /// </summary>
        /// <typeparam name="T">The value which should be exported.</typeparam>
        /// <typeparam name="TMetadataView">The exported meta information.</typeparam>
        /// <returns>An export object for the type T.</returns>
        public Lazy<T, TMetadataView> GetExport<T, TMetadataView>()
        {
            // The part is created only when Value is first read. Lookup still throws unless
            // exactly one export matches.
            return this.Container.GetExport<T, TMetadataView>();
        }

        /// <summary>
        /// Get the exported values and their meta information of given type from
        /// the container.
        /// </summary>
        /// <typeparam name="T">The value which should be exported.</typeparam>
        /// <typeparam name="TMetadataView">The exported meta information.</typeparam>
        /// <returns>An enumerable of all exported types.</returns>
        public IEnumerable<Lazy<T, TMetadataView>> GetExports<T, TMetadataView>()
        {
             // Each Lazy creates its part only on first access to Value, so enumerating alone
             // instantiates nothing.
             return this.Container.GetExports<T, TMetadataView>();
        }

        /// <summary>
        /// Every member uses Container without a null check, so a derived class must assign it in
        /// its constructor. Disposing the container also disposes the parts it created.
        /// </summary>
        public void Dispose()
        {
            this.Container.Dispose();
        }
    }
}
