namespace DaltaRen.Client.Composition
{
    using global::System;
    using global::System.ComponentModel.Composition.Hosting;
    using global::System.IO;
    using global::System.Linq;
    using global::System.Reflection;
    using global::System.Text;
    using DaltaRen.Client;

    /// <summary>
    /// A factory to create the mef container.
    /// </summary>
    internal static class ComposerFactory
    {
        public static CompositionContainer Create(DirectorySearchCriteria[] criteria)
        {
            var aggregateCatalog = new AggregateCatalog();
            foreach (var directory in criteria)
            {
                aggregateCatalog.Catalogs.Add(CreateCatalog(directory.FolderPath, directory.SearchPattern, directory.SearchOption));
            }

            return new CompositionContainer(aggregateCatalog, true);
        }

        private static AggregateCatalog CreateCatalog(string path, string pattern, SearchOption searchOption)
        {
            var catalog = new AggregateCatalog();
            foreach (string file in Directory.EnumerateFiles(path, pattern, searchOption))
            {
                string currentFile = file;
                try
                {
                     var assemblyCatalog = new AssemblyCatalog(currentFile);
                     if (assemblyCatalog.Parts.Any())
                     {
                         catalog.Catalogs.Add(assemblyCatalog);
                     }
                }
                catch (ReflectionTypeLoadException reflectionTypeLoadException)
                {
                    StringBuilder loaderExceptionBuilder = new StringBuilder();
                    foreach (var loaderException in reflectionTypeLoadException.LoaderExceptions)
                    {
                        loaderExceptionBuilder.Append(loaderException.Message);
                    }

                    throw new NotSupportedException("Die DRM kann aufgrund eines versteckten DLLs nicht ausgeführt werden." + loaderExceptionBuilder, reflectionTypeLoadException);
                }
                catch (BadImageFormatException)
                {
                }
            }

            return catalog;
        }
     }
}
