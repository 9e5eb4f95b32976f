using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DaltaRen.Client.Contract.LicenseManagement;

namespace DaltaRen.Client.Contract.Device.Licensing
{
    /// <summary>
    /// IAssignmentManager is an interface for license assignment operations,
    /// it can be used for different assignment scenario: Auto assign, force assign, smart assign.
    /// Force assign means the user will assign the license explicitly to the license demand,
    /// auto assign and smart assign will let the system choose the proper license for the license demand.
    /// In addition to licenses assignment, it also supports licenses unassignment,
    /// related unassignment methods also have the auto, force and smart version.
    /// Several assignment methods have related method for truly assigned licenses and dummy assigned demands,
    /// dummy demands are explained in the previous methods.
    /// That means:
    /// For example: here a device has 1 real existing license demand so it can be assigned real licenses, besides,
    /// if it is a DR or MC it will also have 1 (explicit) dummy license demand,
    /// except in these three methods, all the other methods have the will only accept the existing license demand and assign truly licenses,
    /// the three methods are:
    ///  * 1) UploadAssignAsync: it supports local so it will handle both real existing license demands (assign to truly existing license demand) and dummy license demand (assign the license actually to the device internally)
    ///  * 2) SynchronizeAssignmentStatusWithRepositoryAsync: it synchronizes assignment status from a device to project or vice versa, and its direction is configurable.
    /// </summary>
    public interface IAssignmentManager
    {
        /// <summary>
        /// Occurs when licenses are being unassigning,
        /// because we support force unassign if the license is 'Bound' or 'Activated',
        /// this event is here to ensure client re-check whether this unassign should be performed
        /// </summary>
        event EventHandler UnassigningBoundOrActivated;

        /// <summary>
        /// Begins the transaction.
        /// </summary>
        /// <returns>The transaction instance.</returns>
        IAssignmentManagerTransaction BeginTransaction();

        /// <summary>
        /// Automatically assigns a license to the specified license demand.
        /// </summary>
        /// <param name="licenseDemands">The license demands.</param>
        /// <param name="licenses">The licenses.</param>
        /// <returns>Assigning result.</returns>
        Task<IDemandLicenseAssignResult[]> AutoAssignAsync(IEnumerable<ILicenseDemand> licenseDemands, IEnumerable<ILicense> licenses);

        /// <summary>
        /// Automatically assigns a bestmatching license to the specified license demands.
        /// </summary>
        /// <param name="licenseDemands">The license demands.</param>
        /// <returns>Assigning result.</returns>
        Task<IDemandLicenseAssignResult[]> AutoAssignAsync(IEnumerable<ILicenseDemand> licenseDemands);

        /// <summary>
        /// Assigns the licenses uploaded from device, it supports both real existing license demand and dummy license demand (to be assigned actually to the device)
        /// </summary>
        /// <param name="deviceLicenseDemandInfo">The project or device license info.</param>
        /// <param name="deviceSideLicenses">The licenses uploaded from device(physical device)</param>
        /// <returns>Assigning result</returns>
        Task<IDeviceLicenseAssignResult> UploadAssignAsync(IDeviceLicenseDemandInfo deviceLicenseDemandInfo,
            IEnumerable<ILicense> deviceSideLicenses);

        /// <summary>
        /// Force assigns the licenses to the unassigned license demand, if there are already assigned licenses, will throw license assignment exception.
        /// Notice: it only supports existing license demands (wont' take effect on DR/MC's dummy license demand)
        /// </summary>
        /// <param name="deviceLicenseDemandInfo">The project or device license info.</param>
        /// <param name="license">The license.</param>
        /// <returns>Assigning result</returns>
        Task<IDeviceLicenseAssignResult> ForceAssignAsync(IDeviceLicenseDemandInfo deviceLicenseDemandInfo, ILicense license);
        
        /// <summary>
        /// Force assigns the licenses to the unassigned license demand, if there are already assigned licenses, will throw license assignment exception.
        /// Notice: it only supports existing license demands (wont' take effect on DR/MC's dummy license demand)
        /// </summary>
        /// <param name="licenseDemand">The license demand.</param>
        /// <param name="license">The license.</param>
        /// <returns>Assigning result</returns>
        Task<IDemandLicenseAssignResult> ForceAssignAsync(ILicenseDemand licenseDemand, ILicense license);

        /// <summary>
        /// Smarts the assign to assigning licenses to fulfill this demand.
        /// If device already have some assigned licenses but the fulfill is not satisfied,
        /// First it will try to find whether there are already assigned license can also fulfil the demand(reduce the license count),
        /// if not if will unassign the removable licenses and then smart assign.
        /// If license are not sufficient, it will report the missing info.
        /// </summary>
        /// <param name="deviceLicenseDemandInfo">The device license info.</param>
        /// <param name="licenses">The license repository licenses.</param>
        /// <returns>Assigning result</returns>
        Task<IDeviceLicenseAssignResult> SmartAssignAsync(IDeviceLicenseDemandInfo deviceLicenseDemandInfo, IEnumerable<ILicense> licenses);

        /// <summary>
        /// Smarts the assign.
        /// </summary>
        /// <param name="licenseDemands">The license demands.</param>
        /// <param name="licenses">The licenses.</param>
        /// <returns>Assigning result</returns>
        Task<IDemandLicenseAssignResult[]> SmartAssignAsync(IEnumerable<ILicenseDemand> licenseDemands, IEnumerable<ILicense> licenses);

        /// <summary>
        /// Unassigns the licenses.
        /// </summary>
        /// <param name="licenseDemand">The license demand.</param>
        /// <param name="licensesAssignments">The license assignments.</param>
        /// <returns>Unassigning LicenseDemand result</returns>
        Task<IDemandLicenseUnassignResult> UnassignAsync(ILicenseDemand licenseDemand, IEnumerable<ILicenseAssignment> licensesAssignments);

        /// <summary>
        /// Unassigns the licenses
        /// </summary>
        /// <param name="deviceLicenseDemandInfo">The project or device license info.</param>
        /// <param name="licensesAssignments">The license assignments.</param>
        /// <returns> Unassigning results.</returns>
        Task<IDemandLicenseUnassignResult[]> UnassignAsync(IDeviceLicenseDemandInfo deviceLicenseDemandInfo, IEnumerable<ILicenseAssignment> licensesAssignments);

        /// <summary>
        /// Releases all licenses(unassigns all).
        /// </summary>
        /// <param name="deviceLicenseDemandInfo">The project or device license info.</param>
        /// <returns> Unassigning results.</returns>
        Task<IDeviceLicenseUnassignResult> ReleaseAsync(IDeviceLicenseDemandInfo deviceLicenseDemandInfo);

        /// <summary>
        /// Synchronizes the assignment status with repository(licensing.dat).
        /// Its direction depends on the param: direction
        /// </summary>
        /// <param name="deviceLicenseDemandInfos">The device license demand information collection.</param>
        /// <param name="direction">The direction.</param>
        Task<bool> SynchronizeAssignmentStatusWithRepositoryAsync(IEnumerable<IDeviceLicenseDemandInfo> deviceLicenseDemandInfos, StatusSynchronizationDirection direction);
    }
}
