/*
 * Keeps two user-scoped settings, the Server and Database names, read and written through
 * ApplicationSettingsBase under those keys, with defaults localhost and RI.
 */
using System.Configuration;

namespace ritool.Properties
{
	internal sealed class Settings : ApplicationSettingsBase
	{
		[UserScopedSetting]
		[DefaultSettingValue("localhost")]
		public string Server
		{
			get { return (string)this["Server"]; }
			set { this["Server"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("RI")]
		public string Database
		{
			get { return (string)this["Database"]; }
			set { this["Database"] = value; }
		}
	}
}
