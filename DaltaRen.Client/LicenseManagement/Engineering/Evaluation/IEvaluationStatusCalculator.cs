/*
 * Computes product evaluation status from stored evaluation info and detects a system clock set
 * back. It also supplies the current time and maps days left to a maximum remaining-days figure.
 */
using DaltaRen.Client.Contract.Engineering;
using DaltaRen.Client.PersistenceModels;
using System;

namespace DaltaRen.Client.LicenseManagement.Engineering.Evaluation
{
    internal interface IEvaluationStatusCalculator
    {
        IProductEvaluationStatus CheckEvaluationStatusForEvaluationMode(
            bool remainingDaysCalculationNeeded,
            bool expiredCounterReset,
            EvaluationInfo evaluationInfo);

        bool CheckIsSystemDateTimeChangedBack(EvaluationInfo evaluationInfo);

        DateTime GetCurrentDateTime();

        int GetMaximumRemainingDays(int daysLeft);
    }
}
