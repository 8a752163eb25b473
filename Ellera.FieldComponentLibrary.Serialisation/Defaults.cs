/*
 * Builds three shared Newtonsoft.Json settings objects once, in the static constructor, and
 * exposes each through a getter-only property that returns the same instance on every read.
 */
using Ellera.FieldComponentLibrary.Serialisation.Helpers;
using Ellera.FieldComponentLibrary.Serialisation.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace Ellera.FieldComponentLibrary.Serialisation
{
    public static class Defaults
    {
        static Defaults()
        {
            // Enums are written as camel-cased strings, and the true argument still lets integer
            // values be read. OverrideSpecifiedNames also camel-cases names set explicitly, while
            // ProcessDictionaryKeys false keeps dictionary keys as they are.
            JsonSerializerSettings = new JsonSerializerSettings
            {
                Converters = { new StringEnumConverter(new CamelCaseNamingStrategy(), true) },
                ContractResolver = new CamelCasePropertyNamesContractResolver
                {
                    NamingStrategy = new CamelCaseNamingStrategy { OverrideSpecifiedNames = true, ProcessDictionaryKeys = false },
                },
                Formatting = Formatting.Indented,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            };

            // Only drops null-valued members; naming and layout stay at the Newtonsoft defaults.
            ApiJsonSerializerSettings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            };

            // Compact camel-cased output with $id and $ref markers, so an object referenced more
            // than once is written once and read back as one instance.
            CacheJsonSerializerSettings = new JsonSerializerSettings
            {
                Formatting = Formatting.None,
                ContractResolver = new CamelCasePropertyNamesContractResolver
                {
                    NamingStrategy = new CamelCaseNamingStrategy { OverrideSpecifiedNames = true, ProcessDictionaryKeys = false },
                },
                PreserveReferencesHandling = PreserveReferencesHandling.Objects
            };
        }

        public static JsonSerializerSettings JsonSerializerSettings { get; }

        public static JsonSerializerSettings ApiJsonSerializerSettings { get; }

        public static JsonSerializerSettings CacheJsonSerializerSettings { get; }
    }
}
