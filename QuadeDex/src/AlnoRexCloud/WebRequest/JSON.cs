using Newtonsoft.Json;

namespace AlnoRexCloud.WebRequest
{
    // JavaScript-style JSON; Newtonsoft honours the [DataContract]/[DataMember] names of the data classes.
    public static class JSON
    {
        public static T parse<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static string stringify(object value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }
}
