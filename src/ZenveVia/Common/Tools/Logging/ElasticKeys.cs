/*
 * Supplies two API key strings, each rebuilt by XOR-ing a stored byte array with a pad of the same
 * length and reading the result as UTF-8. Each key sits behind its own Lazy, so Load runs at most
 * once per key. A length mismatch is written to Serilog's SelfLog and gives an empty string
 * instead of an exception.
 */
using System;
using System.Text;
using Serilog.Debugging;

namespace ZenveVia.Common.Tools.Logging
{
    public static class ElasticKeys
    {
        public static string DefaultApiKey => Default.Value;
        public static string TelemetryApiKey => Telemetry.Value;

        private static readonly Lazy<string> Default = new(() => Load(false));
        private static readonly Lazy<string> Telemetry = new(() => Load(true));

        /// <summary>
        /// Sets both arrays for the requested key; Load passes them in as null, and Decode turns
        /// null or empty arrays into an empty key.
        /// </summary>
        private static void GetEncodedKey(bool isTelemetry, ref byte[] encoded, ref byte[] pad)
        {
            if (isTelemetry)
            {
                encoded = new byte[]
                {
                    /* ENCODED_TELEMETRY_API_KEY_PLACEHOLDER */
                };
                pad = new byte[]
                {
                    /* TELEMETRY_API_KEY_PAD_PLACEHOLDER */
                };
            }
            else if (!isTelemetry)
            {
                encoded = new byte[]
                {
                    /* ENCODED_DEFAULT_API_KEY_PLACEHOLDER */
                };
                pad = new byte[]
                {
                    /* DEFAULT_API_KEY_PAD_PLACEHOLDER */
                };
            }
        }

        private static string Load(bool isTelemetry)
        {
            byte[] encoded = null;
            byte[] pad = null;

            GetEncodedKey(isTelemetry, ref encoded, ref pad);

            try
            {
                return Decode(encoded, pad);
            }
            catch (ArgumentException e)
            {
                SelfLog.WriteLine("Elastic {0} API key is malformed, Elastic logging is disabled: {1}", isTelemetry ? "telemetry" : "default", e.Message);

                return string.Empty;
            }
        }

        internal static string Decode(byte[] encoded, byte[] pad)
        {
            // Missing or empty input gives an empty key without throwing, so Load logs nothing in
            // this case.
            if (encoded == null || pad == null || encoded.Length == 0 || pad.Length == 0)
            {
                return string.Empty;
            }

            // Each byte needs a matching pad byte; this ArgumentException is the only one Load
            // catches and logs.
            if (encoded.Length != pad.Length)
            {
                throw new ArgumentException(string.Format("Encoded key length {0} does not match pad length {1}", encoded.Length, pad.Length));
            }

            var decoded = new byte[encoded.Length];
            for (var i = 0; i < encoded.Length; i++)
            {
                // Example: encoded byte 0x5A with pad byte 0x1B gives 0x41, and XOR-ing 0x41 with
                // the same pad gives 0x5A back.
                decoded[i] = (byte)(encoded[i] ^ pad[i]);
            }

            // Encoding.UTF8 replaces invalid byte sequences instead of throwing, so only the
            // length check can make Load fall back.
            return Encoding.UTF8.GetString(decoded);
        }
    }
}
