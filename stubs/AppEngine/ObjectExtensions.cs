// Stand-in for the AppEngine host's JSON extension.
using Newtonsoft.Json;

namespace CylaLia.AppEngine.Base.Infrastructure.Utils.Extensions
{
    public static class ObjectExtensions
    {
        public static string ToJson(this object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }
    }
}
