/*
 * Marks persisted evaluation info that carries a settable credential guid.
 */
using System;

namespace DaltaRen.Client.PersistenceModels
{
    public interface IEvaluationCredential
    {
        Guid Credential { get; set; }
    }
}
