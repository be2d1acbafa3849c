/*
 * Holds the app, library and OS descriptors attached to each action, plus the date converter used
 * for user dates. Each descriptor is immutable: getter-only properties are filled once by a
 * constructor marked JsonConstructor. Newtonsoft also calls that constructor when reading JSON,
 * matching parameter names to JSON property names. Null strings are left out of the output.
 */
using Newtonsoft.Json;

using JalvaRo.Utilities;

namespace JalvaRo.Model
{
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class AppInfo
    {
        [JsonProperty(PropertyName = "name")]
        public string Name { get; }
        [JsonProperty(PropertyName = "version")]
        public string Version { get; }

        [JsonProperty(PropertyName = "framework")]
        public string Framework { get; }

        [JsonProperty(PropertyName = "configuration")]
        public string Configuration { get; }

        [JsonProperty(PropertyName = "type")]
        public AppType Type { get; } = AppType.Other;

        [JsonConstructor]
        public AppInfo(
            string name = null,
            string version = null,
            AppType type = AppType.Other,
            string framework = null,
            string configuration = null)
        {
            this.Name = name;
            this.Version = version;
            this.Type = type;
            this.Framework = framework;
            this.Configuration = configuration;
        }
    }

    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class LibraryInfo
    {
        [JsonProperty(PropertyName = "name")]
        public string Name { get; }

        [JsonProperty(PropertyName = "version")]
        public string Version { get; }

        [JsonProperty(PropertyName = "framework")]
        public string Framework { get; }

        /// <summary>
        /// This constructor is internal, so outside code cannot build one, but the JsonConstructor
        /// attribute still lets Newtonsoft call it when reading JSON.
        /// </summary>
        [JsonConstructor]
        internal LibraryInfo(
            string name = null, 
            string version = null, 
            string framework = null)
        {
            this.Name = name;
            this.Version = version;
            this.Framework = framework;
        }

    }

    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class OSInfo
    {
        [JsonProperty(PropertyName = "platform")]
        public string Platform { get; }

        [JsonProperty(PropertyName = "version")]
        public string Version { get; }

        [JsonProperty(PropertyName = "servicePack")]
        public string ServicePack { get; }

        /// <summary>
        /// Processors and Bit64 are value types, so their defaults 0 and false are still written;
        /// the null-ignore setting drops only null members.
        /// </summary>
        [JsonProperty(PropertyName = "processorCount")]
        public int Processors { get; }

        [JsonProperty(PropertyName = "bit64")]
        public bool Bit64 { get; }
        
        /// <summary>
        /// The parameter processorCount matches the JSON name, not the property name Processors;
        /// renaming it would leave Processors at 0 after deserialization.
        /// </summary>
        [JsonConstructor]
        internal OSInfo(
            string platform = null,
            string version = null,
            string servicePack = null,
            int processorCount = 0,
            bool bit64 = false)
        {
            this.Platform = platform;
            this.Version = version;
            this.ServicePack = servicePack;
            this.Processors = processorCount;
            this.Bit64 = bit64;
        }
    }

    class DateTimeConverter : Newtonsoft.Json.Converters.IsoDateTimeConverter
    {
        public DateTimeConverter()
        {
            // User dates that carry this converter are written in this format rather than the
            // converter's default ISO pattern.
            DateTimeFormat = APIConstants.DateTimeFormat;
        }
    }
}
