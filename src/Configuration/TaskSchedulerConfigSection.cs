/*
 * Configuration section for the task scheduler service. It exposes an authorization flag hidden
 * from property grids and a masked proxy password, and stores both by key in the inherited
 * Settings store.
 */
using Allabex.Core.Configuration;
using Allabex.Core.Configuration.Attributes;
using System.ComponentModel;

namespace Allabex.WCF.TaskSchedulerService.Configuration
{
	public class TaskSchedulerConfigSection : PlatformConfigSection
	{
		[Browsable(false)]
		public bool UseAuthorization
		{
			get
			{
				// Reads under the same key the setter writes, passing false as the fallback value.
				return Settings.Get("UseAuthorization", false);
			}
			set
			{
				Settings.Set("UseAuthorization", value);
			}
		}
		#region Оверрайды

		[Description("Пароль пользователя прокси-сервера"),
		 Category("2. Соединение"), DisplayName("Пароль пользователя прокси-сервера")]
		[Profiled]
		[Browsable(true), KSUpdateBrowsable(true)]
		[PasswordPropertyText(true)]
		public override string ProxyPassword
		{
			get
			{
				// Passes null as the fallback value and uses the same key as the setter.
				return Settings.Get<string>("ProxyPassword", null);
			}
			set
			{
				Settings.Set("ProxyPassword", value);
			}
		}

		#endregion
	}
}
