using System.Linq;

namespace Common.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Возвращает первую непустую строку или пустую строку, если все строки пустые.
        /// </summary>
        /// <param name="strings">Строки</param>
        public static string Coalesce(params string[] strings)
        {
            // A strings array passed as null throws; individual null entries are skipped.
            return strings.FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? string.Empty;
        }
    }
}
