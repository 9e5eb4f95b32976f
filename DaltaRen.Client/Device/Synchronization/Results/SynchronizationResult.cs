/*
 * Wraps the per-device results of one synchronization run; the collection passed in is stored and
 * returned as it is, with no copy or null check.
 */
using System.Collections.Generic;
using DaltaRen.Client.Contract.Device.Synchronization;

namespace DaltaRen.Client.Device.Synchronization.Results;

internal class SynchronizationResult : ISynchronizationResult
{
    private readonly IReadOnlyCollection<IDeviceSynchronizationResult> _synchronizationResults;

    public SynchronizationResult(IReadOnlyCollection<IDeviceSynchronizationResult> synchronizationResults)
    {
        _synchronizationResults = synchronizationResults;
    }

    public IReadOnlyCollection<IDeviceSynchronizationResult>
        DeviceSynchronizationResults => _synchronizationResults;
}
