using System;
using System.Xml.Serialization;

namespace DaltaRen.Client.PersistenceModels
{
    /// <summary>Definiert eine Lizenz Evaluation.</summary>
    public class AddonEvaluationInfo : EvaluationInfo
    {
        /// <summary>
        /// Stays Guid.Empty when the ProductGuid element is absent from the XML.
        /// </summary>
        private Guid _productGuid;

        /// <summary>Gets or sets die Einzigartige Guid des Produkts.</summary>
        /// <value>Die Guid des Produkts.</value>
        [XmlElement("ProductGuid")]
        public Guid ProductGuid
        {
            get => _productGuid;
            set => _productGuid = value;
        }
    }
}
