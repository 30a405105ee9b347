/*
 * Generates a key pair, hashes data, signs a hash with the private key and checks a signature with
 * the public key, each step returning a Result.
 */
using System.Security.Cryptography;
using CSharpFunctionalExtensions;
using static CSharpFunctionalExtensions.Result;

namespace ZenveVia.Common.Tools.Cryptography
{
    public interface ISigningService
    {
        Result<(byte[] PrivateKey, byte[] PublicKey)> GenerateKey();
        Result<byte[]> SignHash(byte[] hash, byte[] privateKey);
        Result VerifyHash(byte[] hash, byte[] publicKey, byte[] signature);
        Result<byte[]> GetHash(byte[] data);
    }
}
