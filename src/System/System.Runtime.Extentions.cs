/*
 * Extension methods on object cover four jobs: lenient conversion to primitive types,
 * reflection-based type changes and property writes, URL query building, and persisting objects as
 * JSON text, bytes or files. System.Text.Json with the shared Constant.WebApiSerializerOptions
 * backs SerializeJsonAsync, ToString, ToStringAsync, ToJson and ToJsonAsync. Newtonsoft backs
 * ToBytes, Save, ToObject and FileToObject. The writers pass their output through CompressToBytes
 * with the caller's DecompressionMethods, and the readers pass it through DecompressToBytes, so a
 * value is read back with the same methods it was written with. The file writers create the target
 * directory first and delete an existing file when no bytes result; the file readers give
 * default(T) for a missing file.
 */
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using VelraTro.Json;
using Newtonsoft.Json;

namespace System
{
    /// <summary>
    /// Holds no per-call state; the only shared member is the read-only Guid pattern, so every
    /// method can be called from any thread in any order.
    /// </summary>
    public static class ObjectExtentions
    {
        #region -- RegxGuid --

        /// <summary>
        /// Splits a run of 32 word characters into the five Guid groups, so
        /// "0123456789abcdef0123456789abcdef" becomes "01234567-89ab-cdef-0123-456789abcdef". Text
        /// that already has hyphens has no 32-character run, so it passes through unchanged.
        /// </summary>
        private static readonly Regex _RegxGuid = new Regex(@"(\w{8})(\w{4})(\w{4})(\w{4})(\w{12})", RegexOptions.IgnoreCase);

        #endregion

        #region -- Object To Convert Helper --

        /// <summary>
        /// To boolean
        /// </summary>
        /// <param name="helper"></param>
        /// <returns></returns>
        public static Boolean ToBoolean(this object helper) => helper.ToBoolean(false);

        /// <summary>
        /// To long
        /// </summary>
        /// <param name="helper"></param>
        /// <returns></returns>
        public static Int64 ToLong(this object helper) => helper.ToLong(0);

        /// <summary>
        /// To single
        /// </summary>
        /// <param name="helper"></param>
        /// <returns></returns>
        public static Single ToFloat(this object helper) => helper.ToFloat(0);

        /// <summary>
        /// To double
        /// </summary>
        /// <param name="helper"></param>
        /// <returns></returns>
        public static Double ToDouble(this object helper) => helper.ToDouble(0);

        /// <summary>
        /// To decimal
        /// </summary>
        /// <param name="helper"></param>
        /// <returns></returns>
        public static Decimal ToDecimal(this object helper) => helper.ToDecimal(Decimal.Zero);

        /// <summary>
        /// To int
        /// </summary>
        /// <param name="helper"></param>
        /// <returns></returns>
        public static Int32 ToInt(this object helper) => helper.ToInt(0);

        /// <summary>
        /// To datetime
        /// </summary>
        /// <param name="helper"></param>
        /// <returns></returns>
        public static DateTime ToDateTime(this object helper) => helper.ToDateTime(SqlDateTime.MinValue.Value);

        /// <summary>
        /// To guid
        /// </summary>
        /// <param name="helper"></param>
        /// <returns></returns>
        public static Guid ToGuid(this object helper) => helper.ToGuid(Guid.Empty);

        // The overloads below give back a value already of the type as it is, convert a number or
        // enum of another type by its value (the Boolean to Decimal ones), read text that parses,
        // and give the default for null, DBNull and anything that does not convert or fit.

        public static Boolean ToBoolean(this object helper, Boolean defaultValue) => helper is Boolean value ? value : helper.ToNumber(typeof(Boolean)) is Boolean number ? number : Boolean.TryParse(helper.ToText(), out value) ? value : defaultValue;

        /// <summary>
        /// The Int32 7 is not an Int64, so ToNumber turns it into 7L. The string "  42 " skips
        /// ToNumber, and ToText trims it to "42" before Int64.TryParse reads it.
        /// </summary>
        public static Int64 ToLong(this object helper, Int64 defaultValue) => helper is Int64 value ? value : helper.ToNumber(typeof(Int64)) is Int64 number ? number : Int64.TryParse(helper.ToText(), out value) ? value : defaultValue;

        public static Single ToFloat(this object helper, Single defaultValue) => helper is Single value ? value : helper.ToNumber(typeof(Single)) is Single number ? number : Single.TryParse(helper.ToText(), out value) ? value : defaultValue;

        /// <summary>
        /// Decimal 1.25m goes through ToNumber to 1.25. Text is parsed by Double.TryParse with the
        /// current culture, so the decimal separator depends on the thread's culture.
        /// </summary>
        public static Double ToDouble(this object helper, Double defaultValue) => helper is Double value ? value : helper.ToNumber(typeof(Double)) is Double number ? number : Double.TryParse(helper.ToText(), out value) ? value : defaultValue;

        public static Decimal ToDecimal(this object helper, Decimal defaultValue) => helper is Decimal value ? value : helper.ToNumber(typeof(Decimal)) is Decimal number ? number : Decimal.TryParse(helper.ToText(), out value) ? value : defaultValue;

        /// <summary>
        /// Double 2.5 goes through Convert and becomes 2, because Convert rounds to the nearest
        /// even number. Double 3e10 overflows Int32, so ToNumber gives null; the text "30000000000"
        /// then fails Int32.TryParse, and the default is returned.
        /// </summary>
        public static Int32 ToInt(this object helper, Int32 defaultValue) => helper is Int32 value ? value : helper.ToNumber(typeof(Int32)) is Int32 number ? number : Int32.TryParse(helper.ToText(), out value) ? value : defaultValue;

        /// <summary>
        /// There is no numeric step here, so a number reaches DateTime.TryParse only as its text.
        /// Null and DBNull become "", which fails the parse and gives the default.
        /// </summary>
        public static DateTime ToDateTime(this object helper, DateTime defaultValue) => helper is DateTime value ? value : DateTime.TryParse(helper.ToText(), out value) ? value : defaultValue;

        /// <summary>
        /// 32 characters without hyphens are read as a Guid too.
        /// </summary>
        public static Guid ToGuid(this object helper, Guid defaultValue) => helper is Guid value ? value : Guid.TryParse(_RegxGuid.Replace(helper.ToText(), "$1-$2-$3-$4-$5"), out value) ? value : defaultValue;

        /// <summary>
        /// A null default gives TimeSpan.Zero.
        /// </summary>
        public static TimeSpan ToTimeSpan(this object helper, TimeSpan? defaultValue) => helper is TimeSpan value ? value : TimeSpan.TryParse(helper.ToText(), out value) ? value : defaultValue ?? TimeSpan.Zero;

        /// <summary>
        /// A number or enum converted to the type as Convert does; anything else, or a value that
        /// does not fit, gives null.
        /// </summary>
        private static object ToNumber(this object helper, Type type)
        {
            // Only numeric primitives and enums take the Convert path. A string, char or Boolean
            // source returns null here, so ToInt(true) falls to Int32.TryParse("True"), which
            // fails and gives the default.
            if (helper is not (Enum or Byte or SByte or Int16 or UInt16 or Int32 or UInt32 or Int64 or UInt64 or Single or Double or Decimal))
            {
                return null;
            }
            try
            {
                // Convert.ChangeType gives true for any nonzero number when the target is Boolean.
                // An enum becomes its underlying numeric value, so an enum member with value 3
                // passed to ToInt gives 3.
                return Convert.ChangeType(helper, type);
            }
            catch (OverflowException)
            {
                // An overflow gives null rather than an exception, so the calling overload moves
                // on to parsing the text and then to its default.
                return null;
            }
        }

        /// <summary>
        /// The trimmed text of a value; null and DBNull give "".
        /// </summary>
        private static string ToText(this object helper) => helper == null || helper is DBNull ? string.Empty : helper.ToString().Trim();

        #endregion

        #region -- Enum To Helper --

        /// <summary>
        /// To URL Parameters
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static string ToUrlParam<T>(this T obj)
        {
            // A null object gives "" rather than an exception.
            var result = string.Empty;
            if (obj != null)
            {
                var list = new List<string>();
                var objType = obj.GetType();
                // Properties come from the runtime type, so properties declared only on a derived
                // class are included even when T is a base type.
                var properties = objType.GetPropertiesCache();
                var propertyName = string.Empty;
                object propertyValue = null;
                foreach (var p in properties)
                {
                    // Only the System.Text.Json attributes are checked here; Newtonsoft's
                    // JsonIgnore and JsonProperty on a property have no effect on the query.
                    if (p.GetCustomAttribute<global::System.Text.Json.Serialization.JsonIgnoreAttribute>(true) != null) continue;
                    propertyName = p.Name;
                    var ca = p.GetCustomAttribute<JsonPropertyNameAttribute>(true);
                    if (ca != null)
                    {
                        propertyName = ca.Name;
                    }
                    propertyValue = p.GetValue(obj);
                    // Values whose string form is null, empty or whitespace are left out of the
                    // query entirely, not sent as "name=".
                    if (propertyValue != null && !string.IsNullOrWhiteSpace(propertyValue.ToString()))
                    {
                        // Both the name and the value are URL-encoded, and Booleans are
                        // lowercased. { Name = "a b", Active = true } gives
                        // "Name=a+b&Active=true", because HttpUtility.UrlEncode writes a space as
                        // "+".
                        list.Add(string.Format("{0}={1}", HttpUtility.UrlEncode(propertyName), HttpUtility.UrlEncode(propertyValue is Boolean ? propertyValue.ToString().ToLower() : propertyValue.ToString())));
                    }
                }
                // The result has no leading "?", so the caller adds it when building a URL.
                result = string.Join("&", list);
            }
            return result;
        }

        #endregion

        #region -- Change Type And ChangeType<T> --

        /// <summary>
        /// Change Type
        /// </summary>
        /// <param name="value"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public static object ChangeType(this object value, Type type)
        {
            // A generic target with a null or blank-string value gets a fresh instance. For a
            // Nullable<T> this is null, and for a generic class it is an empty object from the
            // parameterless constructor, which must exist or Activator throws.
            if ((value == null || (value is string && string.IsNullOrWhiteSpace(value.ToString()))) && type.IsGenericType)
            {
                return Activator.CreateInstance(type);
            }
            else if (value == null)
            {
                return null;
            }
            else if (type == value.GetType())
            {
                // A value that is already of the target type is returned as the same object.
                return value;
            }
            else if (type.IsEnum)
            {
                // Enum.Parse throws for a name that is not defined, while Enum.ToObject accepts
                // any numeric value, even one with no matching member.
                if (value is string)
                {
                    return Enum.Parse(type, value as string);
                }
                else
                {
                    return Enum.ToObject(type, value);
                }
            }
            else if (!type.IsInterface && type.IsGenericType)
            {
                // The first generic argument is converted first, and the result is passed to a
                // one-argument constructor. For int? and "5", the recursive call gives 5 and the
                // result is a new int?(5). A generic type with no such constructor makes Activator
                // throw.
                var innerType = type.GetGenericArguments()[0];
                var innerValue = ChangeType(value, innerType);
                return Activator.CreateInstance(type, new object[] { innerValue });
            }
            else if (value is string && type == typeof(Guid))
            {
                // Malformed text throws FormatException here; nothing falls back to a default.
                return new Guid(value as string);
            }
            else if (value is string && type == typeof(Version))
            {
                // Malformed version text throws here, as the Guid branch does.
                return new Version(value as string);
            }
            else if (value is IConvertible)
            {
                // Convert.ChangeType uses the current culture and throws FormatException or
                // InvalidCastException when the value cannot become the target type.
                return Convert.ChangeType(value, type);
            }
            else
            {
                // A value that cannot be converted is returned unchanged, so the result is not
                // guaranteed to be of the requested type.
                return value;
            }
        }

        /// <summary>
        /// Change Type <T>
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value"></param>
        /// <returns></returns>
        public static T ChangeType<T>(this object value) => value != null && (!(value is string) || !string.IsNullOrWhiteSpace(value.ToString())) ? (T)ChangeType(value, typeof(T)) : default;

        #endregion

        #region -- Set Entity Value --

        /// <summary>
        /// Set Entity Value <T>
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <param name="propertyName"></param>
        /// <param name="value"></param>
        public static void SetValue<T>(this T entity, string propertyName, object value)
        {
            PropertyInfo pInfo = null;
            // The property is looked up on the compile-time type T, not on the runtime type. A
            // call through a base-class or object variable does not find properties declared only
            // on the derived class.
            var type = typeof(T);
            if (type != null)
            {
                pInfo = type.GetProperty(propertyName);
            }
            // An unknown property name leaves the entity untouched and raises no error.
            if (pInfo != null)
            {
                // The value is not converted here, so it must already be assignable to the
                // property type; ChangeType can prepare it first.
                pInfo.SetValue(entity, value);
            }
        }

        #endregion

        #region -- JSON Extention --

        public static async Task<string> SerializeJsonAsync<T>(this T helper, CancellationToken cancellationToken = default)
        {
            // The object is serialized into memory and then decoded as UTF-8, so the whole JSON
            // text is held in memory at once.
            using var stream = new MemoryStream();
            await global::System.Text.Json.JsonSerializer.SerializeAsync(stream, helper, Constant.WebApiSerializerOptions, cancellationToken).ConfigureAwait(false);
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static string ToString<T>(this T helper, SerializerFormat format)
        {
            var json = string.Empty;
            switch (format)
            {
                case SerializerFormat.Json:
                    // Same options as SerializeJsonAsync, so the sync and async forms produce the
                    // same JSON for the same object.
                    json = global::System.Text.Json.JsonSerializer.Serialize(helper, Constant.WebApiSerializerOptions);
                    break;
                case SerializerFormat.Xml:
                    json = helper.ToXml();
                    break;
                default:
                    // Any format other than Json or Xml falls back to the object's own ToString.
                    json = helper.ToString();
                    break;
            }
            return json;
        }

        public static async Task<string> ToStringAsync<T>(this T helper, SerializerFormat format, CancellationToken cancellationToken = default)
        {
            var json = string.Empty;
            switch (format)
            {
                case SerializerFormat.Json:
                    using (var stream = new MemoryStream())
                    {
                        // Only the JSON branch is asynchronous; the Xml and fallback branches run
                        // synchronously inside the task.
                        await global::System.Text.Json.JsonSerializer.SerializeAsync(stream, helper, Constant.WebApiSerializerOptions, cancellationToken).ConfigureAwait(false);
                        json = Encoding.UTF8.GetString(stream.ToArray());
                    }
                    break;
                case SerializerFormat.Xml:
                    json = helper.ToXml();
                    break;
                default:
                    json = helper.ToString();
                    break;
            }
            return json;
        }


        public static async Task<string> ToStringAsync<T>(this T helper, JsonSerializerOptions options, CancellationToken cancellationToken = default)
        {
            using var stream = new MemoryStream();
            // Same as SerializeJsonAsync, but with the caller's options instead of the shared
            // ones.
            await global::System.Text.Json.JsonSerializer.SerializeAsync(stream, helper, options, cancellationToken).ConfigureAwait(false);
            return Encoding.UTF8.GetString(stream.ToArray());
        }


        public static void ToJson<T>(this T helper, FileInfo file, DecompressionMethods methods = DecompressionMethods.None)
        {
            // The directory is created before writing, so a fresh nested path does not make
            // WriteAllBytes fail.
            if (!file.Directory.Exists)
            {
                file.Directory.Create();
            }
            byte[] bytes = null;
            // The JSON comes from ToString(SerializerFormat.Json) and is wrapped in a stream only
            // so that CompressToBytes can read it with the chosen methods.
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(helper.ToString(SerializerFormat.Json))))
            {
                bytes = stream.CompressToBytes(methods);
            }
            // When compression yields no bytes, any existing file is deleted, so an older version
            // is not left behind to be read later.
            if (bytes != null)
            {
                File.WriteAllBytes(file.FullName, bytes);
            }
            else if (file.Exists)
            {
                file.Delete();
            }
        }

        public static async Task ToJsonAsync<T>(this T helper, FileInfo file, DecompressionMethods methods = DecompressionMethods.None, CancellationToken cancellationToken = default)
        {
            if (!file.Directory.Exists)
            {
                file.Directory.Create();
            }
            byte[] bytes = null;
            using (var stream = new MemoryStream())
            {
                // The object is serialized straight into the stream, with no intermediate string,
                // and that stream is then compressed.
                await global::System.Text.Json.JsonSerializer.SerializeAsync(stream, helper, Constant.WebApiSerializerOptions, cancellationToken).ConfigureAwait(false);
                bytes = await stream.CompressToBytesAsync(methods).ConfigureAwait(false);
            }
            if (bytes != null)
            {
                // Only serialization and compression are awaited; the file write and delete here
                // run synchronously.
                File.WriteAllBytes(file.FullName, bytes);
            }
            else if (file.Exists)
            {
                file.Delete();
            }
        }

        /// <summary>
        /// A relative path is resolved by FileInfo against the process's current directory.
        /// </summary>
        public static void ToJson<T>(this T helper, string path, DecompressionMethods methods = DecompressionMethods.None) => helper.ToJson(new FileInfo(path), methods);

        public static Task ToJsonAsync<T>(this T helper, string path, DecompressionMethods methods = DecompressionMethods.None, CancellationToken cancellationToken = default) => helper.ToJsonAsync(new FileInfo(path), methods, cancellationToken);

        public static T JsonToObject<T>(this FileInfo file, DecompressionMethods methods = DecompressionMethods.None)
        {
            // A missing file gives default(T) without touching the disk further.
            if (file.Exists)
            {
                byte[] bytes = null;
                using (var fs = File.OpenRead(file.FullName))
                {
                    bytes = fs.DecompressToBytes(methods);
                    fs.Close();
                }
                // Null decompressed bytes are treated as empty text, so they and whitespace-only
                // content both give default(T) instead of a parse error.
                var str = bytes != null ? Encoding.UTF8.GetString(bytes) : string.Empty;
                if (!string.IsNullOrWhiteSpace(str))
                {
                    return str.ToObject<T>(DeserializerFormat.Json);
                }
            }
            return default(T);
        }

        public static async Task<T> JsonToObjectAsync<T>(this FileInfo file, DecompressionMethods methods = DecompressionMethods.None, CancellationToken cancellationToken = default)
        {
            if (file.Exists)
            {
                byte[] bytes = null;
                using (var fs = File.OpenRead(file.FullName))
                {
                    // The decompression is awaited, but the cancellation token goes only to the
                    // final deserialization.
                    bytes = await fs.DecompressToBytesAsync(methods).ConfigureAwait(false);
                    fs.Close();
                }
                var str = bytes != null ? Encoding.UTF8.GetString(bytes) : string.Empty;
                if (!string.IsNullOrWhiteSpace(str))
                {
                    return await str.ToObjectAsync<T>(DeserializerFormat.Json, cancellationToken).ConfigureAwait(false);
                }
            }
            return default(T);
        }

        public static T JsonToObject<T>(this string path, DecompressionMethods methods = DecompressionMethods.None) => new FileInfo(path).JsonToObject<T>(methods);

        public static Task<T> JsonToObjectAsync<T>(this string path, DecompressionMethods methods = DecompressionMethods.None, CancellationToken cancellationToken = default) => new FileInfo(path).JsonToObjectAsync<T>(methods, cancellationToken);

        #endregion

        #region -- Object To Bytes,File,JsonFile--

        public static byte[] ToBytes<T>(this T helper, DecompressionMethods methods = DecompressionMethods.None)
        {
            byte[] bytes = null;
            if (helper != null)
            {
                // Unlike ToJson, this path uses Newtonsoft with no indentation, so attribute and
                // naming settings from the shared System.Text.Json options do not apply.
                var json = JsonConvert.SerializeObject(helper, Formatting.None);
                bytes = Encoding.UTF8.GetBytes(json);
                if (bytes != null && bytes.Length > 0)
                {
                    // Compression runs only on non-empty output; a null helper skips everything
                    // and returns null.
                    bytes = bytes.CompressToBytes(methods);
                }
            }
            return bytes;
        }

        public static async Task<byte[]> ToBytesAsync<T>(this T helper, DecompressionMethods methods = DecompressionMethods.None, CancellationToken cancellationToken = default)
        {
            byte[] bytes = null;
            if (helper != null)
            {
                var json = JsonConvert.SerializeObject(helper, Formatting.None);
                bytes = Encoding.UTF8.GetBytes(json);
                if (bytes != null && bytes.Length > 0)
                {
                    bytes = await bytes.CompressToBytesAsync(methods, cancellationToken).ConfigureAwait(false);
                }
            }
            return bytes;
        }

        public static void Save<T>(this T helper, FileInfo file, DecompressionMethods methods = DecompressionMethods.None)
        {
            if (!file.Directory.Exists)
            {
                file.Directory.Create();
            }
            // Newtonsoft serialization plus compression; the file is meant to be read back by
            // FileToObject with the same methods.
            var bytes = helper.ToBytes(methods);
            if (bytes != null && bytes.Length > 0)
            {
                File.WriteAllBytes(file.FullName, bytes);
            }
            else if (file.Exists)
            {
                file.Delete();
            }
            // Refresh makes the caller's FileInfo report the new Exists and Length values, which
            // FileInfo otherwise caches.
            file.Refresh();
        }

        public static async Task SaveAsync<T>(this T helper, FileInfo file, DecompressionMethods methods = DecompressionMethods.None, CancellationToken cancellationToken = default)
        {
            if (!file.Directory.Exists)
            {
                file.Directory.Create();
            }
            // As in Save, except that the bytes and the write are awaited; the directory creation
            // and delete stay synchronous.
            var bytes = await helper.ToBytesAsync(methods, cancellationToken).ConfigureAwait(false);
            if (bytes != null && bytes.Length > 0)
            {
                await File.WriteAllBytesAsync(file.FullName, bytes, cancellationToken).ConfigureAwait(false);
            }
            else if (file.Exists)
            {
                file.Delete();
            }
            file.Refresh();
        }

        public static void Save<T>(this T helper, string path, DecompressionMethods methods = DecompressionMethods.None) => helper.Save(new FileInfo(path), methods);

        public static Task SaveAsync<T>(this T helper, string path, DecompressionMethods methods = DecompressionMethods.None, CancellationToken cancellationToken = default) => helper.SaveAsync(new FileInfo(path), methods, cancellationToken);

        public static T ToObject<T>(this byte[] bytes, DecompressionMethods methods = DecompressionMethods.None)
        {
            T data = default;
            // Null or empty input gives default(T); otherwise the bytes are decompressed with the
            // given methods and read by Newtonsoft as UTF-8 JSON.
            if (bytes != null && bytes.Length > 0)
            {
                bytes = bytes.DecompressToBytes(methods);
                data = JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(bytes));
            }
            return data;
        }

        public static async Task<T> ToObjectAsync<T>(this byte[] bytes, DecompressionMethods methods = DecompressionMethods.None, CancellationToken cancellationToken = default)
        {
            T data = default;
            if (bytes != null && bytes.Length > 0)
            {
                bytes = await bytes.DecompressToBytesAsync(methods, cancellationToken).ConfigureAwait(false);
                data = JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(bytes));
            }
            return data;
        }

        public static T FileToObject<T>(this FileInfo file, DecompressionMethods methods = DecompressionMethods.None)
        {
            T data = default;
            // A missing file gives default(T). Unlike JsonToObject, there is no blank-content
            // check, so the decompressed bytes go straight to UTF-8 decoding and Newtonsoft.
            if (file.Exists)
            {
                using (var fs = File.OpenRead(file.FullName))
                {
                    var bytes = fs.DecompressToBytes(methods);
                    data = JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(bytes));
                }
            }
            return data;
        }

        public static async Task<T> FileToObjectAsync<T>(this FileInfo file, DecompressionMethods methods = DecompressionMethods.None, CancellationToken cancellationToken = default)
        {
            T data = default;
            if (file.Exists)
            {
                using (var fs = File.OpenRead(file.FullName))
                {
                    // The stream stays open until deserialization finishes, because the using
                    // block closes it only afterwards.
                    var bytes = await fs.DecompressToBytesAsync(methods, cancellationToken).ConfigureAwait(false);
                    data = JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(bytes));
                }
            }
            return data;
        }

        public static T FileToObject<T>(this string path, DecompressionMethods methods = DecompressionMethods.None) => new FileInfo(path).FileToObject<T>(methods);

        public static Task<T> FileToObjectAsync<T>(this string path, DecompressionMethods methods = DecompressionMethods.None, CancellationToken cancellationToken = default) => new FileInfo(path).FileToObjectAsync<T>(methods, cancellationToken);

        #endregion

        #region -- Bytes To File MD5 --

        public static string GetFileMD5Hash(this byte[] bytes)
        {
            string hash = string.Empty;
            // The bytes are wrapped in a MemoryStream and hashed by the stream overload. Null
            // bytes make the MemoryStream constructor throw ArgumentNullException.
            using (var stream = new MemoryStream(bytes))
            {
                hash = stream.GetFileMD5Hash();
                stream.Close();
            }
            return hash;
        }

        #endregion
    }
}
