namespace DaltaRen.Client.Composition
{
    using global::System.IO;

    /// <summary>
    /// Search criteria for instantiation of a mef container.
    /// </summary>
    internal sealed class DirectorySearchCriteria
    {
        /// <summary>
        /// Values are stored as given, with no validation. All three stay settable after
        /// construction.
        /// </summary>
        public DirectorySearchCriteria(string searchPath, string searchPattern, SearchOption searchOption)
        {
            this.FolderPath = searchPath;
            this.SearchPattern = searchPattern;
            this.SearchOption = searchOption;
        }

        /// <summary>
        /// Gets or sets the search path for the folder for the mef container.
        /// </summary>
        public string FolderPath { get; set; }

        /// <summary>
        /// Gets or sets the search pattern for the folder of the mef container.
        /// </summary>
        public string SearchPattern { get; set; }

        /// <summary>
        /// Gets or sets the search options for the previously specified folder path.
        /// </summary>
        public SearchOption SearchOption { get; set; }
    }
}
