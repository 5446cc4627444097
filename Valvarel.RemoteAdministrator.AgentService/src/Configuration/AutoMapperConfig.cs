/*
 * Builds an AutoMapper configuration with no maps registered and turns it into a mapper.
 */
using AutoMapper;

namespace Valvarel.RemoteAdministrator.AgentService.Configuration
{
    #region Class AutoMapperConfig

    /// <summary>
    /// Class to configure mapper.
    /// </summary>
    public static class AutoMapperConfig
    {
        /// <summary>
        /// Gets the config.
        /// </summary>
        /// <returns></returns>
        public static MapperConfiguration GetConfig()
        {
            return new MapperConfiguration(cfg =>
            {
            });
        }
        /// <summary>
        /// Gets the mapper.
        /// </summary>
        /// <returns></returns>
        public static IMapper GetMapper()
        {
            // Each call builds a new configuration and mapper, so callers that need one shared
            // instance must keep the result.
            return GetConfig().CreateMapper();
        }
    }

    #endregion Class AutoMapperConfig
}
