/*
 * Reports success or failure with a message; the parameterless constructor gives false and null
 * for serializers that build objects before setting properties.
 */
using System;
using System.ComponentModel;

namespace CyviRel.Web.Service.Structs
{
	/// <summary>
	/// Response structure with regularly used variables
	/// </summary>
	[Serializable()]
	public class StatusResponse
	{
		public StatusResponse(bool success, string message)
		{
			this.Successful = success;
			this.Message = message;
		}

		public StatusResponse()
		{
		}
		[DefaultValue(false)]
		public bool Successful { get; set; }
		public string Message { get; set; }
	}
}
