/*
 * Copies an owner property definition's ID, dependency relation and relation-filtering flag from
 * the API type.
 */
using System;
using CyviRelAPI;

namespace CyviRel.Web.Service.Structs
{
	[Serializable]
	public class OwnerProperty
	{
		public int ID;
		public CyviRelAPI.MFDependencyRelation DependencyRelation;
		public bool IsRelationFiltering;
		public OwnerProperty(CyviRelAPI.OwnerPropertyDef propertyDef)
		{
			ID = propertyDef.ID;
			DependencyRelation = propertyDef.DependencyRelation;
			IsRelationFiltering = propertyDef.IsRelationFiltering;
		}
		/// <summary>
		/// Leaves ID 0, the relation at its default enum value, and filtering false.
		/// </summary>
		public OwnerProperty()
		{
		}
	}
}
