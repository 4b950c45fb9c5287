/*
 * Deep-copies an object by serializing it to JSON with Newtonsoft.Json and reading it back, using
 * a resolver that makes every member the contract produces serializable under its own member name.
 */
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace VELVARIA.Core.Utils.Extentsions
{
    public static class SystemExtension
    {
        public static T Clone<T>(this T source)
        {
            var data = JsonConvert.SerializeObject(source, new JsonSerializerSettings
            {
                ContractResolver = new JsonIgnoreIgnoreContractResolver()
            });

            // Replace makes the copy's collections and objects be created from the JSON instead of
            // being merged into those set up by constructors.
            return JsonConvert.DeserializeObject<T>(data, new JsonSerializerSettings
            {
                ContractResolver = new JsonIgnoreIgnoreContractResolver(),
                ObjectCreationHandling = ObjectCreationHandling.Replace
            });
        }

        private class JsonIgnoreIgnoreContractResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                // Clearing Ignored and restoring UnderlyingName means JsonIgnore and JsonProperty
                // renames on the type neither drop nor rename members in the copy.
                property.Ignored = false;
                property.PropertyName = property.UnderlyingName;
                return property;
            }
        }
    }
}
