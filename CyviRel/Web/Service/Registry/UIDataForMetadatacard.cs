/*
 * Stores boolean UI flags for the metadata card as DWORD values under the vault user's
 * Metadatacard key, writing under VaultUserRegistryLock.
 */
using MivaLia;
using PRIVITOR.Utils;
using Microsoft.Win32;

namespace CyviRel.Web.Service.Registry
{
	public class UIDataForMetadatacard : RegistryAccessBase
	{
		public UIDataForMetadatacard(LogicContext context)
			: base(context)
		{
		}

		public void WriteUIData(string key, bool state)
		{
			lock (LogicContext.VaultUserRegistryLock)
			{
				using (var vaultUserKeys = OpenVaultUserKey("Metadatacard"))
				{
					vaultUserKeys.SetValue(key, state, RegistryValueKind.DWord);
				}
			}
		}

		public object GetUIData(string key)
		{
			RegKey vaultUserKeys = OpenVaultUserKey("Metadatacard");
			object value = vaultUserKeys.GetValue(key);

			if (value != null)
			{
				return value;
			}
			// A flag that was never written reads back as the default, true.
			return vaultUserKeys.GetValue(key, true);
		}
	}
}
