using System;

namespace ZenveVia.Common.Tools.Services.EncryptionService
{
    /// <summary>
    ///     Provides a service to encrypt and decrypt strings using a local metadata encryption store on a windows machine.
    /// </summary>
    public interface ILocalMachineEncryptionService
    {
        /// <summary>
        ///     Encrypts an <see cref="System.String" />.
        /// </summary>
        /// <param name="plainString">
        ///     The string to encrypt.
        /// </param>
        /// <returns>
        ///     The encrypted string.
        /// </returns>
        /// <seealso cref="DecryptString" />
        string EncryptString(string plainString);

        /// <summary>
        ///     Decrypts an <see cref="System.String" /> produced by <see cref="EncryptString" />.
        /// </summary>
        /// <param name="encryptedString">
        ///     The encrypted string to decrypt.
        /// </param>
        /// <returns>
        ///     The unencrypted string.
        /// </returns>
        string DecryptString(string encryptedString);
    }
}
