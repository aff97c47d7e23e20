// Stand-in for the platform's settings: sections read through a store over the host's appSettings.
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Globalization;
using Allabex.Core.Storage;

namespace Allabex.Core.Storage
{
	/// <summary>
	/// Хранилище настроек: значение из appSettings хоста, пока оно не задано через Set.
	/// </summary>
	public class SettingsStorage
	{
		private readonly ConcurrentDictionary<string, object> m_values = new ConcurrentDictionary<string, object>();

		public T Get<T>(string key, T defaultValue)
		{
			object value;
			if (m_values.TryGetValue(key, out value)) return (T)value;
			var text = ConfigurationManager.AppSettings[key];
			return text == null ? defaultValue : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
		}

		public void Set(string key, object value)
		{
			m_values[key] = value;
		}
	}
}

namespace Allabex.Core.Configuration
{
	public class PlatformConfigSection
	{
		public SettingsStorage Settings { get; } = new SettingsStorage();

		public virtual string ProxyPassword
		{
			get { return Settings.Get<string>("ProxyPassword", null); }
			set { Settings.Set("ProxyPassword", value); }
		}

		public string AuthorizationAccountLogin
		{
			get { return Settings.Get<string>("AuthorizationAccountLogin", null); }
		}

		public string AuthorizationAccountPassword
		{
			get { return Settings.Get<string>("AuthorizationAccountPassword", null); }
		}
	}

	public static class CustomSettings
	{
		/// <summary>
		/// The section of the first settings created: the application's own.
		/// </summary>
		public static PlatformConfigSection Config { get; internal set; }
	}

	public static class CustomSettings<TSettings, TSection>
		where TSettings : CustomSystemSettings<TSettings, TSection>, new()
		where TSection : PlatformConfigSection, new()
	{
		public static void Create()
		{
			if (CustomSettings.Config == null) CustomSettings.Config = new TSection();
		}
	}

	public abstract class CustomSystemSettings<TSettings, TSection> where TSection : PlatformConfigSection, new()
	{
	}

	public class SystemSettings : CustomSystemSettings<SystemSettings, PlatformConfigSection>
	{
	}
}

namespace Allabex.Core.Configuration.Attributes
{
	[AttributeUsage(AttributeTargets.Property)]
	public class ProfiledAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Property)]
	public class KSUpdateBrowsableAttribute : Attribute
	{
		public KSUpdateBrowsableAttribute(bool browsable)
		{
			Browsable = browsable;
		}

		public bool Browsable { get; private set; }
	}
}
