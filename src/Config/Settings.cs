/*
 * Holds the base repository name in a writable static field.
 */
namespace Elvavex.Config;

public static class Settings
{
    public static class Repository
    {
        public static string BaseRepository = "base";
    }
}
