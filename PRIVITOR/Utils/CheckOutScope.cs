using System;
using MivaLia;

namespace PRIVITOR.Utils
{
    /// <summary>
    /// Keeps an object checked out for the lifetime of the scope. An object that is already checked
    /// out to the current user is left as it is; otherwise the scope checks it out, Commit checks it
    /// in again and disposing without Commit undoes the check-out.
    /// </summary>
    public class CheckOutScope : IDisposable
    {
        private readonly LogicContext logicContext;
        private bool checkedOutByScope;

        public CheckOutScope(LogicContext logicContext, CyviRelAPI.ObjVer objVer)
            : this(logicContext, logicContext.Vault.ObjectOperations.GetObjectInfo(objVer, true, false))
        {
        }

        public CheckOutScope(LogicContext logicContext, CyviRelAPI.ObjectVersion objectVersion)
        {
            this.logicContext = logicContext;
            this.ObjectVersion = objectVersion;
            if (!objectVersion.ObjectCheckedOutToThisUser)
            {
                this.ObjectVersion = logicContext.Vault.ObjectOperations.CheckOut(objectVersion.ObjVer.ObjID);
                this.checkedOutByScope = true;
            }
        }

        /// <summary>
        /// The checked-out version; after Commit, the version the check-in made.
        /// </summary>
        public CyviRelAPI.ObjectVersion ObjectVersion
        {
            get;
            private set;
        }

        /// <summary>
        /// Checks the object in, if the scope checked it out.
        /// </summary>
        public void Commit()
        {
            if (this.checkedOutByScope)
            {
                this.ObjectVersion = this.logicContext.Vault.ObjectOperations.CheckIn(this.ObjectVersion.ObjVer);
                this.checkedOutByScope = false;
            }
        }

        /// <summary>
        /// Undoes the check-out, if the scope checked the object out and Commit was not called.
        /// </summary>
        public void Dispose()
        {
            if (this.checkedOutByScope)
            {
                this.checkedOutByScope = false;
                this.logicContext.Vault.ObjectOperations.UndoCheckout(this.ObjectVersion.ObjVer);
            }
        }
    }
}
