/*
 * An XML-serializable root that stores a credential Guid together with a list of add-on evaluation
 * entries. Because the list carries XmlElement, each entry is written as a repeated
 * AddOnEvaluationInfo element directly under the root, with no wrapping element.
 * TerminateEvaluationPeriod ends every evaluation by setting each entry's remaining days to zero.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DaltaRen.Client.PersistenceModels
{
    /// <summary>Definiert die Eigenschaften einer Lizenz Credential Datei</summary>
    [Serializable]
    [XmlRoot("ArrayOfAddOnEvaluationInfo")]
    public class AddonEvaluationInfoCollection : IEvaluationCredential, IEvaluationPeriodTerminator
    {
        private Guid _credential;
        private List<AddonEvaluationInfo> _addOnEvaluationInfoItems;

        /// <summary>
        /// Starting with an empty list keeps TerminateEvaluationPeriod working on a new instance.
        /// Assigning null through the setter later would make that loop throw.
        /// </summary>
        public AddonEvaluationInfoCollection() => AddOnEvaluationInfoItems = new List<AddonEvaluationInfo>();

        /// <summary>Gets or sets die Guid Credential.</summary>
        /// <value>Die Credential.</value>
        [XmlElement("Credential")]
        public Guid Credential
        {
            get => _credential;
            set => _credential = value;
        }

        /// <summary>Gets or sets all AddonEvaluation-Eigenschaften.</summary>
        /// <value>Die Eigenschaften.</value>
        [XmlElement("AddOnEvaluationInfo")]
        public List<AddonEvaluationInfo> AddOnEvaluationInfoItems
        {
            get => _addOnEvaluationInfoItems;
            set => _addOnEvaluationInfoItems = value;
        }

        /// <summary>
        /// Sets the remaining days of all entries to zero; with an empty list nothing changes.
        /// </summary>
        public void TerminateEvaluationPeriod()
        {
            foreach (var info in AddOnEvaluationInfoItems)
            {
                info.RemainingDays = 0;
            }
        }
    }
}
