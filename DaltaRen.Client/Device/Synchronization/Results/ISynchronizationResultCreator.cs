/*
 * Folds the process info of every synchronized device into one synchronization result.
 */
using System.Collections.Generic;
using DaltaRen.Client.Contract.Device.Synchronization;

namespace DaltaRen.Client.Device.Synchronization.Results
{
    internal interface ISynchronizationResultCreator
    {
        ISynchronizationResult FromSynchronizationProcessInfo(
            IEnumerable<DeviceSynchronizationProcessInfo> deviceSynchronizationProcessInfos);
    }
}
