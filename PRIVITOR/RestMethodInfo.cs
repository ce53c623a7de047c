using System;
using System.Collections.Generic;
using System.Reflection;
using CyviRel.Web.Service;

namespace PRIVITOR
{
	/// <summary>
	/// Link between method handler paths and their types and possible body messages.
	/// </summary>
	public class RestMethodInfo
	{
		/// <summary>
		/// Built once per routed method. It ties the handler type and method to the expected body
		/// type and the run-before and run-after actions.
		/// </summary>
		public RestMethodInfo(Type type, ConstructorInfo typeConstructor, MethodInfo method, Type body,
			RestMethodAttribute attribute, string extension)
		{
			Type = type;
			TypeConstructor = typeConstructor;
			Method = method;
			Body = body;
			Attribute = attribute;
			Extension = extension;

			// Both action lists start empty, so AddPreAction and AddPostAction never meet a null
			// list.
			PreActions = new List<RestActionInfo>();
			PostActions = new List<RestActionInfo>();
		}

		/// <summary>
		/// Type of the handing object.
		/// </summary>
		public Type Type { get; protected set; }

		/// <summary>
		/// Constructor of the handling object.
		/// </summary>
		public ConstructorInfo TypeConstructor { get; protected set; }

		/// <summary>
		/// Method implementing the handling of the url.
		/// </summary>
		public MethodInfo Method { get; protected set; }

		/// <summary>
		/// If the method accepts a body message, the expected type.
		/// Null otherwise.
		/// </summary>
		public Type Body { get; protected set; }

		/// <summary>
		/// Contains the attributes of the method, parsed into RestMethodAttribute
		/// instance.
		/// </summary>
		public RestMethodAttribute Attribute { get; protected set; }

		/// <summary>
		/// Url extension the url must use to reach to this method.
		/// </summary>
		public string Extension { get; protected set; }

		/// <summary>
		/// Actions to run before the method execution;
		/// </summary>
		public List<RestActionInfo> PreActions { get; protected set; }

		/// <summary>
		/// Actions to run after the method execution;
		/// </summary>
		public List<RestActionInfo> PostActions { get; protected set; }

		/// <summary>
		/// Actions are kept in the order they are added.
		/// </summary>
		public void AddPreAction(RestActionInfo actionInfo)
		{
			PreActions.Add(actionInfo);
		}

		public void AddPostAction(RestActionInfo actionInfo)
		{
			PostActions.Add(actionInfo);
		}
	}
}
