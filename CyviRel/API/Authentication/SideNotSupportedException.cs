/*
 * Signals that an authentication plugin cannot run on the configured side.
 */
using System;

namespace CyviRel.API.Authentication
{
	class SideNotSupportedException : Exception
	{
		public SideNotSupportedException(string message) : base(message)
		{
		}
	}
}
