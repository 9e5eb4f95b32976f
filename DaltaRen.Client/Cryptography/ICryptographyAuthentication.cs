/*
 * Declares setting an application Guid and reading whether the application counts as
 * authenticated.
 */
using System;


namespace DaltaRen.Client.Cryptography
{
    internal interface ICryptographyAuthentication
    {
        bool IsApplicationAuthenticated { get; }


        void SetApplicationId(Guid value);
    }
}
