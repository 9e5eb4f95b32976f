/*
 * Turns a stored EvaluationInfo into an evaluation status and counts remaining days down by one
 * per new UTC calendar day. It also detects a clock that has been set back. Both checks take the
 * time from GetCurrentDateTime, which is UTC. CheckEvaluationStatusForEvaluationMode changes
 * RemainingDays on the passed object but never sets LastStartedDate.
 */
using System;
using System.ComponentModel.Composition;
using DaltaRen.Client.Contract.Engineering;
using DaltaRen.Client.PersistenceModels;
using DaltaRen.Contract.Logging;

namespace DaltaRen.Client.LicenseManagement.Engineering.Evaluation;

[Export(typeof(IEvaluationStatusCalculator)), PartCreationPolicy(CreationPolicy.Shared)]
class EvaluationStatusCalculator : IEvaluationStatusCalculator
{
    private readonly ILogger _logger;

    [ImportingConstructor]
    public EvaluationStatusCalculator(ILoggerFactory loggerFactory)
    {
        _logger = loggerFactory.GetLogger(typeof(EvaluationStatusCalculator));
    }

    /// <summary>
    /// An invalid license yields expired right away, and the stored days are left unchanged.
    /// </summary>
    public IProductEvaluationStatus CheckEvaluationStatusForEvaluationMode(bool licenseValid, bool reduceRemainingDays, EvaluationInfo evaluationStatus)
    {
        if (!licenseValid)
        {
            _logger.Info("Evaluation license is invalid.");
            return new ProductEvaluationStatus(EvaluationStatus.EvaluationExpired);
        }

        var lastStartDate = evaluationStatus.LastStartedDate;
        var currentDateTime = GetCurrentDateTime();
        _logger.InfoFormat("Evaluation years: {0}, last start: {1}, today: {2}", evaluationStatus.RemainingDays, evaluationStatus.LastStartedDate, currentDateTime);
        // DateTime.MinValue marks a never-started evaluation, so the first start does not consume
        // a day.
        if (LastStartedDateIsNotSet(lastStartDate))
        {
            _logger.InfoFormat("First start of evaluation period. Remaining days: {0}, last used: {1}", evaluationStatus.RemainingDays, currentDateTime);
        }
        else if (!reduceRemainingDays)
        {
            _logger.Debug("Restart of Client. Do not reset last evaluation date.");
        }
        else if (lastStartDate.Date != currentDateTime.Date && evaluationStatus.RemainingDays > 0)
        {
            _logger.Debug("Client started at a new day. Decrease remaining days.");
            evaluationStatus.RemainingDays = evaluationStatus.RemainingDays - 1;
        }

        // For example, 1 remaining day gives running with 1, while 0 or a negative stored value
        // gives expired.
        if (evaluationStatus.RemainingDays > 0)
        {
            return new ProductEvaluationStatus(EvaluationStatus.EvaluationRunning, evaluationStatus.RemainingDays);
        }
        return new ProductEvaluationStatus(EvaluationStatus.EvaluationExpired);
    }

    private static bool LastStartedDateIsNotSet(DateTime lastStartDate)
        => lastStartDate == DateTime.MinValue;

    public DateTime GetCurrentDateTime()
        => DateTime.UtcNow;

    public int GetMaximumRemainingDays(int evaluationPeriod)
    {
        // Caps the period at 30: 45 gives 30, 10 gives 10, and a negative value passes through
        // unchanged.
        return Math.Min(30, evaluationPeriod);
    }

    public bool CheckIsSystemDateTimeChangedBack(EvaluationInfo evaluationStatus)
    {
        var lastStartDate = evaluationStatus.LastStartedDate;
        var now = GetCurrentDateTime();
        // A stored start up to two hours ahead of now is tolerated. A start three hours ahead
        // returns true, while one hour ahead returns false.
        var nowPlus2Hours = now.AddHours(2); //2 hour tolerance
        _logger.DebugFormat("evaluation info: start={0}, remaining={1}, now={2}", lastStartDate, evaluationStatus.RemainingDays, now);
        // Only a stored start in the future counts; a start far in the past is never flagged.
        if (lastStartDate > nowPlus2Hours)
        {
            _logger.InfoFormat("Detected evaluation manipulation. Current start date({0}) is later than stored start({1})", now, lastStartDate);
            return true;
        }
        return false;
    }
}
