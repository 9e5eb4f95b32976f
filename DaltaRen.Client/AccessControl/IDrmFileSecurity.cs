/*
 * Declares issuing, checking and invalidating Guid credentials; neither VerifyCredential nor
 * InvalidateCredential returns a value.
 */
using System;
using DaltaRen.Client.Contract;


namespace DaltaRen.Client.AccessControl
{
    internal interface IDrmFileSecurity
    {
        void VerifyCredential(Guid credential);


        Guid GenerateCredential();


        void InvalidateCredential(Guid credential);
    }
}
