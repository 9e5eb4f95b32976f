namespace DaltaRen.Client.Composition
{
    using System;
    using global::System.ComponentModel.Composition.Hosting;
    using global::System.Linq;

    /// <summary>
    /// The extension method for addition catalogs of certain types.
    /// </summary>
    internal static class AggregateCatalogExtension
    {
        /// <summary>
        /// The add catalog helper method for adding a single assembly catalog of type TContainedType.
        /// </summary>
        /// <typeparam name="TContainedType">The contained type.</typeparam>
        /// <param name="aggregateCatalog">The aggregateCatalog.</param>
        public static void AddAssemblyCatalog<TContainedType>(this AggregateCatalog aggregateCatalog)
        {
            var assembly = typeof(TContainedType).Assembly;
            bool alreadyContained = AssemblyCatalogIsAlreadyRegistered(aggregateCatalog, assembly);

            if (alreadyContained)
            {
                return;
            }

            aggregateCatalog.Catalogs.Add(new AssemblyCatalog(typeof(TContainedType).Assembly));
        }

        private static bool AssemblyCatalogIsAlreadyRegistered(AggregateCatalog aggregateCatalog, global::System.Reflection.Assembly assembly)
        {
            return aggregateCatalog.Catalogs.OfType<AssemblyCatalog>().Any(a => a.Assembly.Equals(assembly));
        }
    }
}
