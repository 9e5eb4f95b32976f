/*
 * Declares a disposable façade over an MEF CompositionContainer: values and attributed parts are
 * composed in, and exports are read back by type, optionally by contract name, or lazily with a
 * metadata view.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;



namespace DaltaRen.Client.Composition
{
    public interface ICompositionContainer : IDisposable
    {
        /// <summary>
        /// Exposes the wrapped container itself, for callers that need MEF operations not mirrored
        /// by this interface.
        /// </summary>
        CompositionContainer Container { get; }

        void ComposeExportedValue<T>(T exportedValue);

        void ComposeParts(params object[] attributedParts);

        T GetExportedValue<T>();

        T GetExportedValue<T>(string contractName);

        IEnumerable<T> GetExportedValues<T>();

        IEnumerable<T> GetExportedValues<T>(string contractName);

        void ComposeExportedValue<T>(string contractName, T exportedValue);

        Lazy<T, TMetadataView> GetExport<T, TMetadataView>();

        IEnumerable<Lazy<T, TMetadataView>> GetExports<T, TMetadataView>();
    }
}
