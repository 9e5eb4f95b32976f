/*
 * Groups five licensing and synchronization services into one object that MEF builds and shares,
 * so consumers can import a single part instead of each service. The container supplies every
 * dependency through the importing constructor, and the class only stores them and exposes them
 * through read-only properties, adding no logic of its own.
 */
using System.ComponentModel.Composition;
using DaltaRen.Client.Contract.Device.Licensing;
using DaltaRen.Client.Contract.Device.Licensing.Reporting;
using DaltaRen.Client.Contract.Device.Synchronization;

namespace DaltaRen.Client
{
    /// <summary>
    /// The shared creation policy gives one instance per container, so every importer sees the same
    /// set of services.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export]
    public class RuntimeLicensingServices
    {
        private readonly IOrderListCreator orderListCreator;

        private readonly IAssignmentManager assignmentManager;

        private readonly IAssignmentValidator assignmentValidator;

        private readonly IDeviceLicensingCalculator deviceLicensingCalculator;

        private readonly IDeviceSynchronization deviceSynchronization;

        /// <summary>
        /// No argument is null-checked, so whatever the container injects is stored and returned as
        /// is.
        /// </summary>
        [ImportingConstructor]
        public RuntimeLicensingServices(IOrderListCreator orderListCreator, IAssignmentManager assignmentManager, IDeviceLicensingCalculator deviceLicensingCalculator, IDeviceSynchronization deviceSynchronization, IAssignmentValidator assignmentValidator)
        {
            this.orderListCreator = orderListCreator;
            this.assignmentManager = assignmentManager;
            this.deviceLicensingCalculator = deviceLicensingCalculator;
            this.deviceSynchronization = deviceSynchronization;
            this.assignmentValidator = assignmentValidator;

        }


        public IOrderListCreator OrderListCreator => orderListCreator;


        public IAssignmentManager AssignmentManager => assignmentManager;


        public IAssignmentValidator AssignmentValidator => assignmentValidator;

        public IDeviceLicensingCalculator DeviceLicensingCalculator => deviceLicensingCalculator;


        public IDeviceSynchronization DeviceSynchronization => deviceSynchronization;
    }
}
