using System.Text;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;

namespace Pritabex.Security;

/// <summary>Argon2id (version 1.3) over the UTF-8 bytes of a password.</summary>
public static class Argon2idKeyDerivation
{
    public static void Derive(string password, byte[] salt, byte[] destination, int memorySizeKiB, int passes, int parallelism)
    {
        ArgumentNullException.ThrowIfNull(password);
        ArgumentNullException.ThrowIfNull(salt);
        ArgumentNullException.ThrowIfNull(destination);
        var parameters = new Argon2Parameters.Builder(Argon2Parameters.Argon2id)
            .WithVersion(Argon2Parameters.Version13)
            .WithSalt(salt)
            .WithMemoryAsKB(memorySizeKiB)
            .WithIterations(passes)
            .WithParallelism(parallelism)
            .Build();
        var generator = new Argon2BytesGenerator();
        generator.Init(parameters);
        var passwordBytes = Encoding.UTF8.GetBytes(password);
        try
        {
            generator.GenerateBytes(passwordBytes, destination);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(passwordBytes);
        }
    }
}
