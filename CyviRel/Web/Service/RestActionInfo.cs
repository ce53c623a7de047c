/*
 * Holds the reflection data for one REST action: a method, a constructor and an optional vault
 * GUID. The setters are protected, so only this class or subclasses can change the values after
 * construction.
 */
using System;
using System.Reflection;

namespace CyviRel.Web.Service
{
    public class RestActionInfo
    {
        public RestActionInfo(MethodInfo method, ConstructorInfo constructor, Guid? vault)
        {
            this.Method = method;
            this.TypeConstructor = constructor;
            this.Vault = vault;
        }

        public ConstructorInfo TypeConstructor { get; protected set; }
        public MethodInfo Method { get; protected set; }
        public Guid? Vault { get; protected set; }
    }
}
