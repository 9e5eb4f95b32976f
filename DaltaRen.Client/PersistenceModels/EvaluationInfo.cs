/*
 * XML-serializable trial state: when the evaluation last started and how many days remain, with a
 * 30-day default constant.
 */
using System;
using System.Xml.Serialization;

namespace DaltaRen.Client.PersistenceModels
{
    public class EvaluationInfo
    {
        public const int DefaultEvaluationDays = 30;

        [XmlElement("LastStartedDate")]
        public DateTime LastStartedDate { get; set; }

        [XmlElement("RemainingDays")]
        public int RemainingDays { get; set; }
    }
}
