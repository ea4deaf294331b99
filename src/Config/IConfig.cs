/*
 * Memberless marker interfaces; ISystemConfig and IModuleConfig both extend IConfig.
 */
namespace Elvavex.Config;

public interface IConfig
{
}

public interface ISystemConfig : IConfig
{
}

public interface IModuleConfig : IConfig
{
}
