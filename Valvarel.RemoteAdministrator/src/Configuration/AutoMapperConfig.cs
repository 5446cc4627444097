/*
 * Builds an AutoMapper configuration with no type maps registered.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Configuration
{
	public static class AutoMapperConfig
	{
		public static MapperConfiguration GetConfig()
		{
			return new MapperConfiguration(cfg =>
			{
			});
		}

		/// <summary>
		/// Each call builds a new configuration and a new mapper.
		/// </summary>
		public static IMapper GetMapper() => GetConfig().CreateMapper();
	}
}
