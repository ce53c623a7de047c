/*
 * Holds the public exponent and modulus of an RSA key as strings, each Base64-encoded and then
 * passed through Helper.Base64ToBase64Uri.
 */
using System;

namespace CyviRel.Web.Service.Structs
{
	public class PublicKey
	{
		public PublicKey(System.Security.Cryptography.RSAParameters parameters)
		{
			this.Exponent = PRIVITOR.Utils.Helper.Base64ToBase64Uri(Convert.ToBase64String(parameters.Exponent));
			this.Modulus = PRIVITOR.Utils.Helper.Base64ToBase64Uri(Convert.ToBase64String(parameters.Modulus));
		}

		public string Exponent;
		public string Modulus;
	}
}
