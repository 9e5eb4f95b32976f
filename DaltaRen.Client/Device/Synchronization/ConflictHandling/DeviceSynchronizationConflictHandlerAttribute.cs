/*
 * Marks a conflict handler class as a MEF export of IDeviceSynchronizationConflictHandler and
 * attaches its ExecutionOrder as metadata, which importers can read without creating the handler.
 */
using System;
using System.ComponentModel.Composition;

namespace DaltaRen.Client.Device.Synchronization.ConflictHandling
{
    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class)]
    internal class DeviceSynchronizationConflictHandlerAttribute : ExportAttribute, IDeviceSynchronizationConflictHandlerMetadata
    {
        public DeviceSynchronizationConflictHandlerAttribute(uint executionOrder) : base(typeof(IDeviceSynchronizationConflictHandler))
        {
            InitExecutionOrder(executionOrder);
        }

        /// <summary>
        /// Fixed at construction; the handlers here pass 3 and 4.
        /// </summary>
        public uint ExecutionOrder => _executionOrder;
        private void InitExecutionOrder(uint executionOrder)
        {
            _executionOrder = executionOrder;
        }

        private uint _executionOrder;
    }
}
