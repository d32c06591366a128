using Newtonsoft.Json;

namespace WyglClass.StoreHouse.Common
{
    public class CommonBll
    {
        /// <summary>A copy of the object that shares nothing with it (through its JSON form).</summary>
        public static T DeepCopy<T>(T obj)
        {
            if (obj == null) return obj;
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(obj));
        }
    }
}
