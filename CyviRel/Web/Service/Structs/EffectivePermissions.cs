/*
 * Holds four permission flags (read, edit, delete, change permissions), all false after
 * construction.
 */
using System;

namespace CyviRel.Web.Service.Structs
{
    [Serializable]
    public class EffectivePermissions
    {
        public bool Read;
        public bool Edit;
        public bool Delete;
        public bool ChangePermissions;
        
        public EffectivePermissions()
        {
        }

    }
}
