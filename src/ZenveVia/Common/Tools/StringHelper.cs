namespace ZenveVia.Common.Tools
{
    public static class StringHelper
    {
        /// <summary>The value with all but its first <paramref name="keepChars"/> characters replaced by '*'.</summary>
        public static string Mask(string value, int keepChars)
        {
            if (value == null || value.Length <= keepChars)
            {
                return value;
            }

            return value.Substring(0, keepChars) + new string('*', value.Length - keepChars);
        }
    }
}
