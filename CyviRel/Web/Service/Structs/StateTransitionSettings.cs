/*
 * Carries the meaning, reason and authentication type strings for a state transition, stored
 * exactly as passed.
 */
using MivaLia;
using System.Web;

namespace CyviRel.Web.Service.Structs
{
	public class StateTransitionSettings
	{
		public string meaning, reason, MFAuthType;

		public StateTransitionSettings(string meaning, string reason, string MFAuthType)
		{
			this.meaning = meaning;
			this.reason = reason;
			this.MFAuthType = MFAuthType;
		}

	}
}
