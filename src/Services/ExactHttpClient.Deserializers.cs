using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.ExactOnline.Services
{
    /// <summary>
    /// Represents HTTP client to Exact Online.
    /// </summary>
    public partial class ExactHttpClient
    {
        #region Deserializers

        /// <summary>
        /// Cached deserializer of a single record.
        /// </summary>
        private static class RecordDeserializer<T>
        {
            public static Func<JToken, T>? Deserialize;
        }

        /// <summary>
        /// Cached deserializer of a list of records.
        /// </summary>
        private static class ListDeserializer<T>
        {
            public static Func<JToken, List<T>>? Deserialize;
        }

        /// <summary>
        /// Cached deserializer of a list element.
        /// </summary>
        private static class ElementDeserializer<T>
        {
            public static Func<JToken, T>? Deserialize;
        }

        #endregion
    }
}
