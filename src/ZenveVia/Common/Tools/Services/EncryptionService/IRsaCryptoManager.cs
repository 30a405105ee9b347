using System;
using System.Collections.Generic;
using CSharpFunctionalExtensions;
using static CSharpFunctionalExtensions.Result;

namespace ZenveVia.Common.Tools.Services.EncryptionService
{
    public interface IRsaCryptoManager
    {
        Result<string> GetRsaPublicKey();
        Result<string> Decrypt(string encrypted);

        /// <summary>
        ///     Decrypts multiple values
        ///     For a large number of values, this method could be faster than the single-value Decrypt method
        /// </summary>
        /// <param name="encrypted">Array of encrypted values</param>
        /// <returns>Dictionary whose keys are encrypted values and values are decrypted values (or decrypt errors).</returns>
        Dictionary<string, Result<string>> Decrypt(string[] encrypted);
    }
}
