// Stand-in for the Windows logon / impersonation helper (LogonUser + WindowsIdentity.Impersonate).
// Linux has no Windows accounts: it holds the account it is given and impersonates nobody.
using System;
using PrilaNor.BISuit.DataAccess;

namespace PrilaNor.BISuit.Framework
{
    public class clsSecurityManagerExt : IDisposable
    {
        public string mAccountName = string.Empty;
        public string mDomainName = string.Empty;

        public clsSecurityManagerExt(clsConnectionCredential connCred)
            : this(connCred == null ? string.Empty : connCred.AccountName, string.Empty, string.Empty)
        {
        }

        public clsSecurityManagerExt(string accountName, string domainName, string accountPwd)
        {
            mAccountName = accountName;
            mDomainName = domainName;
        }

        public void BeginImpersonate()
        {
        }

        public void ImpersonateRemoteServerLocalAccount()
        {
        }

        public void Dispose()
        {
        }
    }
}
