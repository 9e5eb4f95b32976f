/*
 * Assigns licenses to device license demands inside an assignment-manager transaction, using
 * several strategies. AssignLicenses runs up to three passes in a fixed order: evaluation licenses
 * for manual assignment, then non-flexible licenses to explicit-class demands, then flexible
 * licenses to flexible-class demands. SmartAssignLicensesToDemands instead works one demand at a
 * time, trying a single classical license before a points-based fill. Each strategy ends in
 * TryAssignLicense, which rejects duplicates, enforces the device maximum, moves the license's
 * status through the transaction, attaches it to the demand and recalculates the demand's summary.
 * CreateDeviceLicenseAssignResult then sorts the per-demand results for one device.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using DaltaRen.Client.Contract.Device.Licensing;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.Extensions;
using DaltaRen.Contract.Logging;
using DaltaRen.Shared.Infrastructure.License;
using LicenseStatus = DaltaRen.Client.Contract.LicenseManagement.LicenseStatus;

namespace DaltaRen.Client.Device.Licensing.Workflows
{
    /// <summary>
    /// Exported as a shared MEF part, so one instance serves every caller of the container. The
    /// fields are readonly collaborators set once in the constructor, so calls share no state of
    /// their own. Demands, licenses and the transaction always arrive as arguments.
    /// </summary>
    [Export(typeof(IAssignWorkflow))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class AssignWorkflow : IAssignWorkflow
    {
        private readonly ILicenseHelper licenseHelper;
        private readonly IMaximumAssignmentChecker maximumAssignmentChecker;
        private readonly ILicenseFormatter licenseFormatter;
        private readonly IDeviceLicensingCalculator deviceLicensingCalculator;
        private readonly IAssignmentValidator assignmentValidator;
        private readonly ILogger logger;

        [ImportingConstructor]
        public AssignWorkflow(ILicenseHelper licenseHelper, IMaximumAssignmentChecker maximumAssignmentChecker, ILicenseFormatter licenseFormatter, IDeviceLicensingCalculator deviceLicensingCalculator, IAssignmentValidator assignmentValidator, ILoggerFactory loggerFactory)
        {
            this.licenseHelper = licenseHelper;
            this.maximumAssignmentChecker = maximumAssignmentChecker;
            this.licenseFormatter = licenseFormatter;
            this.deviceLicensingCalculator = deviceLicensingCalculator;
            this.assignmentValidator = assignmentValidator;
            // The logger is requested for this type, so its messages are attributed to
            // AssignWorkflow.
            this.logger = loggerFactory.GetLogger(typeof(AssignWorkflow));
        }

        public IDemandLicenseAssignResult[] AssignLicenses(IEnumerable<ILicenseDemand> licenseDemands, IReadOnlyCollection<ILicense> licenses, AssignmentType assignmentType, AssignmentManagerTransaction transaction)
        {
            // For automatic assignment, demands whose device has already reached its maximum are
            // dropped up front, so no pass spends licenses on them. Manual and upload assignment
            // keep every demand and leave the maximum to TryAssignLicense, which throws for manual
            // assignment.
            List<ILicenseDemand> matchingDemands = (assignmentType == AssignmentType.AutoAssign) ? licenseDemands.Where(CanAssignLicense).ToList() : licenseDemands.ToList();

            var results = new List<IDemandLicenseAssignResult>();
            // The passes run in this order, and AddRange enumerates each one fully before the next
            // begins. Licenses taken by an earlier pass are therefore already attached to their
            // demands when later passes run. Two of the passes are lazy iterators that only do
            // their work when enumerated here.
            results.AddRange(AssignManuallyToDemands(matchingDemands, licenses, assignmentType, transaction));
            results.AddRange(AssignClassicalToDemands(matchingDemands, licenses, assignmentType, transaction));
            results.AddRange(AssignFlexibleToDemands(matchingDemands, licenses, assignmentType, transaction));

            return results.ToArray();
        }

        public bool TryAssignLicense(ILicenseDemand demand, ILicense license, AssignmentType assignmentType, AssignmentManagerTransaction transaction)
        {
            var licenseKeyMasked = this.licenseFormatter.GetMaskedLicenseKey(license.LicenseKey);
            this.logger.DebugFormat("Trying to assign license (license key {0}, customer {1}, article number {2}, points {3}) to demand (article number {4}, required {5}, missing {6})", licenseKeyMasked, license.CustomerName, license.ArticleNumber, license.ArticleInfo.Points.HasValue ? license.ArticleInfo.Points.Value.ToString() : "-", demand.RequiredArticleNumber, demand.Demand, demand.Missing);

            // Keys are compared through the formatter rather than with plain string equality, so a
            // key already attached to the demand is recognised even if its form differs.
            bool licenseAlreadyExistsInDemand = demand.LicensesAssignments.Any(a => this.licenseFormatter.IsTheSameLicenseKey(a.LicenseKey, license.LicenseKey));
            if (licenseAlreadyExistsInDemand)
            {
                this.logger.Debug("License can not be assigned, it is already exists in demand");
                return false;
            }

            // Upload assignment skips the maximum check entirely. Above the maximum, automatic
            // assignment only declines with false, while any other type aborts with an exception.
            if (assignmentType != AssignmentType.UploadAssign && maximumAssignmentChecker.HasReachedMaximum(demand.DeviceLicenseDemandInfo))
            {
                if (assignmentType == AssignmentType.AutoAssign)
                {
                    this.logger.Info("License can not be assigned, maximum reached");
                    return false;
                }

                throw new ExceedMaximumCountException($"Maximum licenses are already fulfilled. Device id {demand.DeviceLicenseDemandInfo.DeviceId}");
            }

            // Only automatic and manual assignment move the license out of the change unit. Upload
            // assignment attaches the license without touching its status, hardware id or device
            // id.
            if (assignmentType == AssignmentType.AutoAssign || assignmentType == AssignmentType.ManualAssign)
            {
                this.logger.Debug("License exists in change unit");
                TransferLicenseToAssignmentManager(demand, license, transaction);
            }

            this.logger.Debug("License will be assigned");
            var assignment = new LicenseAssignment(license);
            demand.LicensesAssignments.Add(assignment);
            // The summary is recalculated after every single assignment, so later checks see the
            // demand's updated state.
            this.deviceLicensingCalculator.CalculateAssignmentSummary(demand);
            return true;
        }

        public IReadOnlyCollection<IDemandLicenseAssignResult> SmartAssignLicensesToDemands(IEnumerable<ILicenseDemand> demands, IEnumerable<ILicense> licenses, AssignmentManagerTransaction transaction)
        {
            // This copy is shared across all demands. The classical path removes each license it
            // assigns from it, so one demand cannot take a license that an earlier demand already
            // received.
            var availableLicenses = licenses.ToList();
            var assignResults = new List<IDemandLicenseAssignResult>();

            foreach (var demand in demands)
            {
                logger.DebugFormat("Assign licenses to demand: {0}, required: {1}, missing: {2}, class: {3}", demand.RequiredArticleNumber, demand.Demand, demand.Missing, demand.Class);

                // Classical assignment is tried first. The points-based flexible path runs only
                // when classical assignment attached nothing, and a result is recorded only if
                // some license was assigned.
                var demandAssignResult = AssignClassicalLicensesToDemand(demand, availableLicenses, transaction);
                if (demandAssignResult.AssignedLicenses.Any())
                {
                    assignResults.Add(demandAssignResult);
                }
                else
                {
                    var manuallyAssignResult = AssignManuallyLicensesToDemand(demand, availableLicenses, transaction);
                    if (manuallyAssignResult.AssignedLicenses.Any())
                    {
                        assignResults.Add(manuallyAssignResult);
                    }
                }
            }

            return assignResults;
        }

        public DeviceLicenseAssignResult CreateDeviceLicenseAssignResult(IDeviceLicenseDemandInfo deviceLicenseDemandInfo, IReadOnlyCollection<IDemandLicenseAssignResult> assignResults, IReadOnlyCollection<ILicenseDemand> matchingDemands)
        {
            // Each matching demand can be consumed once. The first result for a demand decides its
            // fate, and any later result for the same demand, or a result whose demand is not
            // among the matching demands, is reported as unassigned.
            var unassignedDemands = matchingDemands.ToList();
            var assignedDemands = new List<IDemandLicenseAssignResult>();
            var unassignedDemandResults = new List<IDemandLicenseAssignResult>();

            foreach (var demandAssignResult in assignResults)
            {
                if (unassignedDemands.Contains(demandAssignResult.Demand))
                {
                    if (demandAssignResult.AssignedLicenses.Any())
                    {
                        assignedDemands.Add(demandAssignResult);
                    }
                    else
                    {
                        // A matching demand that received no licenses is removed from the device's
                        // own demand list, so the returned device info only keeps demands that
                        // gained licenses.
                        deviceLicenseDemandInfo.LicenseDemands.Remove(demandAssignResult.Demand);
                    }

                    unassignedDemands.Remove(demandAssignResult.Demand);
                }
                else
                {
                    unassignedDemandResults.Add(demandAssignResult);
                }
            }

            return new DeviceLicenseAssignResult(deviceLicenseDemandInfo, unassignedDemandResults, assignedDemands);
        }

        private static void TransferLicenseToAssignmentManager(ILicenseDemand licenseDemand, ILicense license, AssignmentManagerTransaction transaction)
        {
            // The status change is recorded in the transaction before the license is mutated, so
            // the track shows ChangeUnit to AssignmentManager. UpdateLicensesStatus then runs once
            // the license object carries its new state.
            transaction.AddTrack(license, LicenseStatus.ChangeUnit, LicenseStatus.AssignmentManager, string.Empty);
            license.Status = LicenseStatus.AssignmentManager;
            license.HardwareId = string.Empty;
            // An existing device id is kept. Only a license without one is bound to the demand's
            // device.
            if (license.DeviceId == Guid.Empty)
            {
                license.DeviceId = licenseDemand.DeviceLicenseDemandInfo.DeviceId;
            }

            transaction.UpdateLicensesStatus(new[] { license });
        }

        private IDemandLicenseAssignResult AssignManuallyLicensesToDemand(ILicenseDemand demand, ICollection<ILicense> availableLicenses, AssignmentManagerTransaction transaction)
        {
            // Only uncovered demands of the flexible class are handled here, and each rejection
            // returns a result with no licenses rather than null.
            if (demand.IsCovered() || !demand.IsExpectedClass(LicenseClass.Flexible))
            {
                this.logger.Debug("Demand is covered or not flexible");
                return new DemandLicenseAssignResult(demand, null);
            }

            var possibleLicenses = availableLicenses.Where(l => this.assignmentValidator.IsMatchingLicense(demand, l)).ToArray();
            if (!possibleLicenses.Any())
            {
                this.logger.Debug("Can not find license to assign to demand");
                return new DemandLicenseAssignResult(demand, null);
            }

            // The points logic is handed a single demand, so FirstOrDefault enumerates the lazy
            // iterator at most once. When nothing was assigned the iterator yields nothing, and
            // the fallback supplies an empty result.
            var assignResults = AssignPointLicensesToDemands(new ILicenseDemand[] { demand }, possibleLicenses, AssignmentType.ManualAssign, transaction);
            return assignResults.FirstOrDefault() ?? new DemandLicenseAssignResult(demand, null);
        }

        private IDemandLicenseAssignResult AssignClassicalLicensesToDemand(ILicenseDemand demand, ICollection<ILicense> availableLicenses, AssignmentManagerTransaction transaction)
        {
            if (demand.IsCovered() || !demand.IsExpectedClass(LicenseClass.Explicit))
            {
                this.logger.Debug("Demand is covered or not classical");
                return new DemandLicenseAssignResult(demand, null);
            }

            // The first matching license in collection order wins. No ranking by points happens on
            // this path.
            var license = availableLicenses.FirstOrDefault(l => this.assignmentValidator.IsMatchingLicense(demand, l));
            if (license == null)
            {
                this.logger.Debug("Can not find license to assign to demand");
                return new DemandLicenseAssignResult(demand, null);
            }

            if (!TryAssignLicense(demand, license, AssignmentType.ManualAssign, transaction))
            {
                return new DemandLicenseAssignResult(demand, null);
            }

            // The license is removed only after a successful assignment, so a rejected license
            // stays available to later demands.
            availableLicenses.Remove(license);

            return new DemandLicenseAssignResult(demand, new[] { license });
        }

        private IEnumerable<IDemandLicenseAssignResult> AssignClassicalToDemands(IEnumerable<ILicenseDemand> demands, IEnumerable<ILicense> licenses, AssignmentType assignmentType, AssignmentManagerTransaction transaction)
        {
            // Licenses are split by the flexible flag and demands by the explicit class. If either
            // side is empty the pass returns at once and logs nothing.
            var assignableLicenses = licenses.Where(l => !l.ArticleInfo.IsFlexible).ToList();
            var assignableDemands = demands.Where(d => d.IsExpectedClass(LicenseClass.Explicit)).ToList();

            if (!assignableLicenses.Any() || !assignableDemands.Any())
            {
                return Array.Empty<IDemandLicenseAssignResult>();
            }

            this.logger.Debug("Assign classical licenses");
            // Manual and upload assignment match license by license. Automatic assignment walks
            // the demands and gives each at most one license.
            if (assignmentType != AssignmentType.AutoAssign)
            {
                return AssignLicensesToDemands(assignableDemands, assignableLicenses, assignmentType, transaction);
            }

            return AssignMatchingLicensesToDemands(assignableDemands, assignableLicenses, assignmentType, transaction);
        }

        /// <summary>
        /// This is a lazy iterator, so nothing is assigned until the caller enumerates it. Each
        /// demand takes at most one license, the first that matches, and an assigned license is
        /// removed so no later demand can take it.
        /// </summary>
        private IEnumerable<IDemandLicenseAssignResult> AssignMatchingLicensesToDemands(IEnumerable<ILicenseDemand> demands, IEnumerable<ILicense> licenses, AssignmentType assignmentType, AssignmentManagerTransaction transaction)
        {
            var availableLicenses = licenses.ToList();
            foreach (var demand in demands)
            {
                if (!availableLicenses.Any())
                {
                    break;
                }

                var license = availableLicenses.FirstOrDefault(l => this.assignmentValidator.IsMatchingLicense(demand, l));
                if (license == null || !TryAssignLicense(demand, license, assignmentType, transaction))
                {
                    continue;
                }

                availableLicenses.Remove(license);
                yield return new DemandLicenseAssignResult(demand, new[] { license });
            }
        }

        private IEnumerable<IDemandLicenseAssignResult> AssignPointLicensesToDemands(IEnumerable<ILicenseDemand> demands, IEnumerable<ILicense> licenses, AssignmentType assignmentType, AssignmentManagerTransaction transaction)
        {
            this.logger.Debug("Assign licenses by points");
            // The largest demands are served first. Licenses without points are dropped, and the
            // rest are sorted from the most points to the fewest, which the per-demand fill relies
            // on when picking the first or last entry.
            var orderedDemands = demands.OrderByDescending(d => d.Demand);
            var availableLicenses = licenses.Where(l => l.ArticleInfo.Points.HasValue).OrderByDescending(l => l.ArticleInfo.Points).ToList();
            foreach (var demand in orderedDemands)
            {
                this.logger.DebugFormat("Assign licenses to demand: {0}, required: {1}, missing: {2}", demand.RequiredArticleNumber, demand.Demand, demand.Missing);

                if (!availableLicenses.Any())
                {
                    this.logger.Debug("There is no license available for this demand");
                    break;
                }

                var assignedLicenses = AssignClassicalLicensesForDemand(demand, availableLicenses, assignmentType, transaction);
                if (assignedLicenses.Any())
                {
                    yield return new DemandLicenseAssignResult(demand, assignedLicenses);
                }
            }
        }

        /// <summary>
        /// Fills one demand from the points-sorted list without exceeding its Demand value. The
        /// running total starts from the points already assigned and is kept locally rather than
        /// re-read from the demand.
        /// </summary>
        private List<ILicense> AssignClassicalLicensesForDemand(ILicenseDemand demand, ICollection<ILicense> availableLicenses, AssignmentType assignmentType, AssignmentManagerTransaction transaction)
        {
            var assignedLicenses = new List<ILicense>();
            var assignedLicensePoints = demand.Assigned;

            if (assignmentType == AssignmentType.ManualAssign)
            {
                // For manual assignment the last entry is the license with the fewest points. If
                // that license alone meets the demand, it is the only one tried, and the method
                // returns whether or not it was assigned. For example, a demand of 4 with a
                // smallest license of 5 points takes just that one license.
                var license = availableLicenses.Last();
                if (license.ArticleInfo.Points.GetValueOrDefault() >= demand.Demand)
                {
                    if (TryAssignLicense(demand, license, assignmentType, transaction))
                    {
                        availableLicenses.Remove(license);
                        assignedLicenses.Add(license);
                    }

                    return assignedLicenses;
                }
            }

            var bestMatchingLicense = availableLicenses.FirstOrDefault(l => this.assignmentValidator.IsMatchingLicense(demand, l));

            // Greedy fill, taking the largest matching license first. Example with a demand of 10,
            // nothing assigned and licenses of 8, 5 and 2 points: 8 brings the total to 8 and is
            // assigned. 5 would make 13, so it is backed out and the search moves to licenses
            // below 5. 2 reaches exactly 10, and the loop stops.
            while (bestMatchingLicense != null && assignedLicensePoints <= demand.Demand)
            {
                var licensePoints = bestMatchingLicense.ArticleInfo.Points.GetValueOrDefault();
                assignedLicensePoints += licensePoints;
                if (assignedLicensePoints > demand.Demand)
                {
                    this.logger.DebugFormat("License (points {0}) can not be assigned, it exceeds the demand", licensePoints);
                    assignedLicensePoints -= licensePoints;
                    // After an overshoot, only matching licenses with strictly fewer points than
                    // the rejected one are considered. The loop therefore moves down the sizes and
                    // ends when no smaller license matches.
                    bestMatchingLicense = availableLicenses.FirstOrDefault(l => this.assignmentValidator.IsMatchingLicense(demand, l) && l.ArticleInfo.Points < licensePoints);
                    continue;
                }

                if (TryAssignLicense(demand, bestMatchingLicense, assignmentType, transaction))
                {
                    availableLicenses.Remove(bestMatchingLicense);
                    assignedLicenses.Add(bestMatchingLicense);
                }

                bestMatchingLicense = availableLicenses.FirstOrDefault(l => this.assignmentValidator.IsMatchingLicense(demand, l));
                // The exact-match check comes after the next candidate is chosen. A total still
                // below the demand keeps the loop going until the candidates run out.
                if (assignedLicensePoints == demand.Demand)
                {
                    this.logger.Debug("Desired demand was reached");
                    break;
                }
            }

            return assignedLicenses;
        }

        private IEnumerable<IDemandLicenseAssignResult> AssignFlexibleToDemands(IEnumerable<ILicenseDemand> demands, IEnumerable<ILicense> licenses, AssignmentType assignmentType, AssignmentManagerTransaction transaction)
        {
            var assignableLicenses = licenses.Where(l => l.ArticleInfo.IsFlexible).ToList();
            var assignableDemands = demands.Where(d => d.IsExpectedClass(LicenseClass.Flexible)).ToList();

            if (!assignableLicenses.Any() || !assignableDemands.Any())
            {
                return Array.Empty<IDemandLicenseAssignResult>();
            }

            this.logger.Debug("Assign flexible licenses");
            // Manual and upload assignment match license by license, while automatic assignment
            // uses the points-based fill.
            if (assignmentType != AssignmentType.AutoAssign)
            {
                return AssignLicensesToDemands(assignableDemands, assignableLicenses, assignmentType, transaction);
            }

            return AssignPointLicensesToDemands(assignableDemands, assignableLicenses, assignmentType, transaction);
        }

        private IEnumerable<IDemandLicenseAssignResult> AssignManuallyToDemands(IReadOnlyCollection<ILicenseDemand> demands, IEnumerable<ILicense> licenses, AssignmentType assignmentType, AssignmentManagerTransaction transaction)
        {
            if (assignmentType != AssignmentType.ManualAssign)
            {
                return Array.Empty<IDemandLicenseAssignResult>();
            }

            // This pass applies only to manual assignment and only to licenses that the helper
            // recognises by article number. It offers them to all demands, whatever their class.
            var assignableLicenses = licenses.Where(this.IsEvaluationLicense).ToList();
            if (!assignableLicenses.Any())
            {
                return Array.Empty<IDemandLicenseAssignResult>();
            }

            this.logger.Debug("Assign flexible licenses manually");
            return AssignLicensesToDemands(demands, assignableLicenses, AssignmentType.ManualAssign, transaction);
        }

        /// <summary>
        /// This is license-driven. Each license goes to the first matching demand in the given
        /// order, so one demand can collect several licenses. A license with no matching demand is
        /// skipped.
        /// </summary>
        private IEnumerable<IDemandLicenseAssignResult> AssignLicensesToDemands(IReadOnlyCollection<ILicenseDemand> demands, IEnumerable<ILicense> licenses, AssignmentType assignmentType, AssignmentManagerTransaction transaction)
        {
            // The assignments happen eagerly in the loop below. Only the final projection is lazy,
            // and it yields one result per demand that received at least one license.
            var results = new Dictionary<ILicenseDemand, List<ILicense>>();
            foreach (var license in licenses)
            {
                var demand = demands.FirstOrDefault(x => assignmentValidator.IsMatchingLicense(x, license));
                if (demand == null)
                {
                    this.logger.DebugFormat("Can not find demand to license {0}", this.licenseFormatter.GetMaskedLicenseKey(license.LicenseKey));
                    continue;
                }

                var assigned = TryAssignLicense(demand, license, assignmentType, transaction);
                if (assigned)
                {
                    List<ILicense> demandLicenses;
                    if (results.ContainsKey(demand))
                    {
                        demandLicenses = results[demand];
                    }
                    else
                    {
                        demandLicenses = new List<ILicense>();
                        results.Add(demand, demandLicenses);
                    }

                    demandLicenses.Add(license);
                }
            }

            return results.Select(x => new DemandLicenseAssignResult(x.Key, x.Value));
        }

        /// <summary>
        /// True while the demand's device is still below its maximum, and used as the
        /// automatic-assignment filter.
        /// </summary>
        private bool CanAssignLicense(ILicenseDemand demand) => this.maximumAssignmentChecker.HasReachedMaximum(demand.DeviceLicenseDemandInfo) == false;

        private bool IsEvaluationLicense(ILicense license) => this.licenseHelper.IsRuntimeEvaluationExtensionLicense(license.ArticleNumber);
    }
}
