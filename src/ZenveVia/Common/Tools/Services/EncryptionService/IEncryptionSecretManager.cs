namespace ZenveVia.Common.Tools.Services.EncryptionService
{
    /// <summary>
    ///     Provides a method to retrieve the master key (secret) necessary for encryption
    ///     and decryption.
    /// </summary>
    public interface IEncryptionSecretManager
    {
        /// <summary>
        ///     Retrieves the encrypt secret for the specific machine.
        /// </summary>
        /// <returns>The encryption secret for the machine.</returns>
        byte[] DeriveMasterKeyFromHkdf(string info, int keySize = 32);
    }
}
