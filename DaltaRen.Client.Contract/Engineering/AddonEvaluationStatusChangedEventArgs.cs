/*
 * Event data carrying the addon evaluation statuses that changed; the caller's array is stored by
 * reference, so later edits show through.
 */
using System;

namespace DaltaRen.Client.Contract.Engineering
{
    public class AddonEvaluationStatusChangedEventArgs : EventArgs
    {
        public IAddonEvaluationStatus[] ChangedAddonEvaluationStatusCollection { get; }

        public AddonEvaluationStatusChangedEventArgs(IAddonEvaluationStatus[] changedAddonEvaluationStatusCollection)
        {
            ChangedAddonEvaluationStatusCollection = changedAddonEvaluationStatusCollection;
        }
    }
}
