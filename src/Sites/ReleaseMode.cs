/*
 * An enum with no named members; its default value is 0.
 */
namespace Elvavex.Sites;

public enum ReleaseMode
{
}
