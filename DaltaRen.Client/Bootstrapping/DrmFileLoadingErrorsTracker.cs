/*
 * Collects file loading errors grouped by DrmFileType, with one process-wide instance created
 * lazily through double-checked locking. AddError appends an error to its type's list unless an
 * equal one is already there, Clear empties one type's list, and Errors flattens all lists into a
 * fresh read-only snapshot.
 */
using System.Collections.Generic;
using System.Linq;
using ComponentModel = System.ComponentModel;

namespace DaltaRen.Client.Bootstrapping
{
    using Composition = System.ComponentModel.Composition;

    //---------------------------------------------------------------------------
    /// <summary>
    /// This class is a singleton that keeps track of any errors that might have
    /// been encountered while loading the drm files.
    /// </summary>
    [Composition.PartCreationPolicy(Composition.CreationPolicy.Shared)]
    internal class DrmFileLoadingErrorsTracker
        : IDrmFileLoadingErrorsTracker
    {
        /// <summary>
        /// Created on first access to Instance; the private constructor keeps other code from
        /// making further instances.
        /// </summary>
        private static DrmFileLoadingErrorsTracker instance;
        private static readonly object lockObject = new object();

        //-----------------------------------------------------------------------
        private readonly Dictionary<DrmFileType, List<DrmFileLoadingError>> errorDictionary;

        //-----------------------------------------------------------------------
        private DrmFileLoadingErrorsTracker()
        {
            this.errorDictionary = new Dictionary<DrmFileType, List<DrmFileLoadingError>>();
        }

        /// <summary>
        /// Builds a new list on every read, so a returned collection does not change when errors
        /// are later added or cleared; errors come grouped by type in dictionary enumeration order.
        /// </summary>
        public IReadOnlyCollection<DrmFileLoadingError> Errors =>
            this.errorDictionary.Values.SelectMany(x => x).ToList().AsReadOnly();

        //-----------------------------------------------------------------------
        internal static DrmFileLoadingErrorsTracker Instance
        {
            get
            {
                // https://en.wikipedia.org/wiki/Double-checked_locking
                if (instance == null)
                {
                    lock (lockObject)
                    {
                        // Checked again under the lock because another thread may have created the
                        // instance between the first check and taking the lock.
                        if (instance == null)
                        {
                            instance = new DrmFileLoadingErrorsTracker();
                        }
                    }
                }
                return instance;
            }
        }

        //-----------------------------------------------------------------------
        public void Clear(DrmFileType drmFileType)
        {
            if (!this.errorDictionary.ContainsKey(drmFileType))
            {
                return;
            }

            // The key stays with an empty list, so a later AddError for this type reuses that
            // list.
            this.errorDictionary[drmFileType].Clear();
        }

        //-----------------------------------------------------------------------
        public void AddError(DrmFileType drmFileType, DrmFileLoadingError loadingError)
        {
            List<DrmFileLoadingError> list;

            if (!this.errorDictionary.ContainsKey(drmFileType))
            {
                list = new List<DrmFileLoadingError>();
                this.errorDictionary.Add(drmFileType, list);
            }
            else
            {
                list = this.errorDictionary[drmFileType];
            }

            // Duplicates are found through the error type's Equals, so adding the same error twice
            // for one type keeps one entry, while the same error under two types is kept twice.
            if (!list.Contains(loadingError))
            {
                list.Add(loadingError);
            }
        }
    }
}
