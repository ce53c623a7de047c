using System.Configuration;

namespace PRIVITOR.Configuration
{
	/// <summary>
	/// Configuration class to get
	/// &lt;cyvirelApplication path="~/files/?/" internal="true" vault="GUID_GOES_HERE" /&gt;
	/// </summary>
	public class CyviRelApplicationConfiguration : ConfigurationSection
	{
		/// <summary>
		/// Initializes a new instance of the
		/// PRIVITOR.Configuration.CyviRelApplicationConfiguration class.
		/// </summary>
		public CyviRelApplicationConfiguration() : base()
		{
		}

		/// <summary>
		/// Gets or sets the application path to handle with this specific configuration.
		/// </summary>
		[ConfigurationProperty( "path", IsRequired = true )]
		public string ApplicationPath
		{
			// Required attribute; configuration loading fails when "path" is missing.
			get { return (string)this[ "path" ]; }
			set { this[ "path" ] = value; }
		}

		/// <summary>
		/// Gets or sets whether this site is an internal site-specific site.
		/// </summary>
		[ConfigurationProperty( "internal", DefaultValue = false, IsRequired = false )]
		public bool IsInternal
		{
			get { return (bool)this[ "internal" ]; }
			set { this[ "internal" ] = value; }
		}
		/// <summary>
		/// Gets or sets a specific vault to use with this site.
		/// </summary>
		[ConfigurationProperty( "vault", DefaultValue = "", IsRequired = false )]
		public string VaultGuid
		{
			// Defaults to an empty string, not null, when the attribute is absent.
			get { return (string)this[ "vault" ]; }
			set { this[ "vault" ] = value; }
		}
	}
}
