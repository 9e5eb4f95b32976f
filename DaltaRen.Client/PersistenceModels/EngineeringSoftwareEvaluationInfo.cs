/*
 * Evaluation record that adds a credential GUID and can end its trial at once; XML serialization
 * writes it under the type name WacEvaluationInfo.
 */
using System;
using System.Xml.Serialization;

namespace DaltaRen.Client.PersistenceModels
{
    [Serializable]
    [XmlType("WacEvaluationInfo")]
    public class EngineeringSoftwareEvaluationInfo : EvaluationInfo, IEvaluationCredential, IEvaluationPeriodTerminator
    {
        public Guid Credential { get; set; }

        public void TerminateEvaluationPeriod()
        {
            // Only the day count is zeroed; LastStartedDate keeps its value.
            RemainingDays = 0;
        }
    }
}
