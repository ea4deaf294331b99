/*
 * Contract for generating a salt and encoding a password with it.
 */
namespace Elvavex.Authentication;

public interface IPasswordProvider
{
    string GenerateSalt();
    string EncryptPassword(string pass, string salt);
}
