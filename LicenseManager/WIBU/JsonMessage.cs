using System;
using System.Net.Security;
using System.Security.Authentication;
using System.Web.Script.Serialization;
using System.Runtime.Serialization.Json;

using LicenseManager.Model;

namespace LicenseManager.WIBU
{
	/// <summary>
	/// JSON message
	/// </summary>
	public class JsonMessage
	{
		/// <summary>
		/// Return message
		/// </summary>
		public JsonReturnMessage ReturnMessage;

		/// <summary>
		/// Return message
		/// </summary>
		public class JsonReturnMessage
		{
			/// <summary>
			/// return code
			/// </summary>
			public int ReturnCode;
			/// <summary>
			/// error text
			/// </summary>
			public string ErrorText;
			/// <summary>
			/// application
			/// </summary>
			public string Application;
			/// <summary>
			/// function
			/// </summary>
			public string Function;
			/// <summary>
			/// version
			/// </summary>
			public string Version;
		}
	}
}
