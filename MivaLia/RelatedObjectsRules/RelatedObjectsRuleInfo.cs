/*
 * Gathers the four related-object rule lists for one vault in a single object. The LogicContext
 * constructor loads each list from the registry by calling that rule type's static
 * ReadRelatedObjectsRules in turn, while the parameterless constructor leaves every list null.
 */
using System.Collections.Generic;

namespace MivaLia.RelatedObjectsRules
{
	public class RelatedObjectsRuleInfo
	{
		List<CanPlaceRelatedObjectUnderGroupLabel>	m_CanPlaceRelatedObjectUnderGroupLabelRuleList;
		List<CanShowCreateRelatedObjectLink>		m_CanShowCreateRelatedObjectLinkRuleList;
		List<CanShowRelatedObjectsForMainObject>	m_CanShowRelatedObjectsForMainObjectRuleList;
		List<CanShowRelationshipAsRelatedObject>	m_CanShowRelationshipAsRelatedObjectRuleList;

		public List<CanPlaceRelatedObjectUnderGroupLabel> CanPlaceRelatedObjectUnderGroupLabelRuleList
		{
			get { return m_CanPlaceRelatedObjectUnderGroupLabelRuleList; }
		}
		public List<CanShowCreateRelatedObjectLink> CanShowCreateRelatedObjectLinkRuleList
		{
			get { return m_CanShowCreateRelatedObjectLinkRuleList; }
		}
		public List<CanShowRelatedObjectsForMainObject> CanShowRelatedObjectsForMainObjectRuleList
		{
			get { return m_CanShowRelatedObjectsForMainObjectRuleList; }
		}
		public List<CanShowRelationshipAsRelatedObject> CanShowRelationshipAsRelatedObjectRuleList
		{
			get { return m_CanShowRelationshipAsRelatedObjectRuleList; }
		}

		public RelatedObjectsRuleInfo()
		{ }

		public RelatedObjectsRuleInfo(LogicContext logicContext)
		{
			// Each reader opens the registry itself, so building this object reads all four rule
			// sets at once. A failing read, such as a non-DWORD Enabled value, throws out of the
			// constructor and no object is produced.
			m_CanPlaceRelatedObjectUnderGroupLabelRuleList = CanPlaceRelatedObjectUnderGroupLabel.ReadRelatedObjectsRules(logicContext);
			m_CanShowCreateRelatedObjectLinkRuleList = CanShowCreateRelatedObjectLink.ReadRelatedObjectsRules(logicContext);
			m_CanShowRelatedObjectsForMainObjectRuleList = CanShowRelatedObjectsForMainObject.ReadRelatedObjectsRules(logicContext);
			m_CanShowRelationshipAsRelatedObjectRuleList = CanShowRelationshipAsRelatedObject.ReadRelatedObjectsRules(logicContext);
		}
	}
}
