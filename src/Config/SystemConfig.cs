/*
 * Config class that sets the inherited singleUUID to its own class name.
 */
namespace Elvavex.Config;

public class SystemConfig : ConfigBase, ISystemConfig
{
    public SystemConfig()
    {
        singleUUID = nameof(SystemConfig);
    }
}
