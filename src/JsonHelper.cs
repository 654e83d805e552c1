/*
 * Provides Newtonsoft.Json extension helpers for converting objects to and from strings and files,
 * and for reading one value out of a JSON string by a dotted path. A single static settings object
 * that ignores nulls and reference loops is used by the string serializer and the generic string
 * deserializer. ToJsonFile first serializes through ToJsonString and then writes the bytes through
 * BytesToFile. TryGetValueByPath parses the string once and then hands the tree to a private
 * recursive walker.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using System.IO;
using System.Web;
using System.Net.Mail;
using System.Dynamic;
using System.Reflection.Emit;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TALDAREN.Framework.DataPipline;

/// <summary>
/// json处理类
/// </summary>
public static class JsonHelper
{
    /// <summary>
    /// Only ToJsonString and FromJsonString&lt;T&gt; use these settings. The non-generic
    /// FromJsonString and FromJsonFile use Newtonsoft's defaults.
    /// </summary>
    private static readonly JsonSerializerSettings _jsonSerializerSettings;

    static JsonHelper()
    {
        _jsonSerializerSettings                     = new();
        // A property that refers back to an object already being written is left out instead of
        // raising a self-referencing loop error.
        _jsonSerializerSettings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
        // Null-valued properties are left out of the output, and JSON nulls are not assigned
        // during deserialization.
        _jsonSerializerSettings.NullValueHandling    = NullValueHandling.Ignore;
    }

    /// <summary>
    /// 序列化时忽略null及循环引用
    /// </summary> 
    /// <typeparam name="T"></typeparam>
    /// <param name="obj"></param>
    /// <param name="encoding"></param>
    /// <returns></returns>
    public static string ToJsonString<T>(this T obj, Encoding encoding = null)
    {
        var json = string.Empty;

        // Any default value gives an empty string rather than JSON. A null object gives "", and so
        // does the value 0 for an int, which does not become "0".
        if (!Equals(obj, default(T)))
        {
            json = JsonConvert.SerializeObject(obj, _jsonSerializerSettings);
        }

        return json;
    }

    /// <summary>
    /// 反序列化
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="json"></param>
    /// <returns></returns>
    public static T? FromJsonString<T>(this string json)
    {
        // Null or empty input returns default(T) without calling the serializer.
        if (string.IsNullOrEmpty(json))
        {
            return default;
        }

        return JsonConvert.DeserializeObject<T>(json, _jsonSerializerSettings);
    }

    public static object? FromJsonString(this string json, Type type)
    {
        if (string.IsNullOrEmpty(json))
        {
            return null;
        }

        return JsonConvert.DeserializeObject(json, type);
    }

    /// <summary>
    /// 读取指定路径json数据
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="filePath"></param>
    /// <returns></returns>
    public static T FromJsonFile<T>(this string filePath) where T : new()
    {
        // The fresh instance is returned unchanged when the file does not exist.
        T data = new T();

        if (!File.Exists(filePath))
        {
            return data;
        }

        JsonSerializer serializer = new JsonSerializer();

        FileStream fileStream = null;

        try
        {
            // Other readers may open the file at the same time because of FileShare.Read. The
            // position is then set to the start before reading.
            fileStream          = new(filePath, FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read);
            fileStream.Position = 0;
            using (StreamReader sr = new StreamReader(fileStream))
            {
                data = (T) serializer.Deserialize(sr, typeof(T));
            }

            fileStream.Close();
        }
        finally
        {
            // The finally block releases the stream even when deserialization throws, and the
            // exception still reaches the caller.
            fileStream?.Dispose();
        }

        return data;
    }

    /// <summary>
    /// 写到json文件
    /// </summary>
    /// <param name="data"></param>
    /// <param name="filePath"></param>
    /// <param name="encode"></param>
    public static void ToJsonFile(this object data, string filePath, Encoding encode = null)
    {
        if (encode == null)
        {
            encode = Encoding.UTF8;
        }

        // A null data gives an empty string, so the file is written with zero bytes.
        var json   = data.ToJsonString(encode);
        var buffer = encode.GetBytes(json);
        buffer.BytesToFile(filePath);
    }

    /// <summary>
    /// 将字节数组保存到文件
    /// </summary>
    /// <param name="byts">数据</param>
    /// <param name="filename">文件名</param>
    public static void BytesToFile(this byte[] byts, string filename)
    {
        // An empty or null file name does nothing, and no error is raised.
        if (string.IsNullOrEmpty(filename))
        {
            return;
        }

        var fi = new FileInfo(filename);

        // Creates any missing parent directories before the file is opened.
        if (!Directory.Exists(fi.DirectoryName))
        {
            Directory.CreateDirectory(fi.DirectoryName);
        }

        // FileMode.Create truncates an existing file, so its old content is replaced entirely.
        using (FileStream fs = new(filename, FileMode.Create))
        {
            using (var bw = new BinaryWriter(fs))
            {
                bw.Write(byts);
            }
        }
    }

    /// <summary>
    /// 从json字符串根据指定路径获取对应value
    /// </summary>
    /// <param name="json"></param>
    /// <param name="path">路径格式a.b.c</param>
    /// <param name="value"></param>
    /// <returns></returns>
    public static bool TryGetValueByPath(this string json, string path, out string value)
    {
        value = null;

        try
        {
            if (string.IsNullOrEmpty(json))
            {
                return false;
            }

            // JObject.Parse accepts only an object at the root. An array root or invalid JSON
            // throws, and the catch below turns that into false.
            return JObject.Parse(json).AsJEnumerable().TryGetValueByPath(path, out value);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Walks the tree depth first and stops at the first match. Objects, properties and array
    /// elements are descended into. A primitive matches when its parent property's Path equals
    /// path. For {"a":{"b":{"c":5}}} and path "a.b.c", the value 5 sits under property c, whose
    /// Path is "a.b.c", so value becomes "5" and the method returns true.
    /// </summary>
    private static bool TryGetValueByPath(this IJEnumerable<JToken> je, string path, out string value)
    {
        // The value is reset at each level, so a failed sub-walk leaves it empty.
        value = string.Empty;

        foreach (var item in je)
        {
            if (item is JObject)
            {
                if (item.AsJEnumerable().TryGetValueByPath(path, out value))
                {
                    return true;
                }

                continue;
            }

            if (item is JProperty)
            {
                if (item.AsJEnumerable().TryGetValueByPath(path, out value))
                {
                    return true;
                }

                continue;
            }

            if (item is JArray)
            {
                // Each element's children are walked, so an object element's properties are
                // reached. A primitive array element has an array as its parent, not a property,
                // so it never matches.
                foreach (var tmp in item)
                {
                    if (tmp.AsJEnumerable().TryGetValueByPath(path, out value))
                    {
                        return true;
                    }
                }

                continue;
            }

            if (item is JValue)
            {
                if (item.Parent is JProperty tProperty)
                {
                    if (path == tProperty.Path)
                    {
                        value = tProperty.Value.ToString();
                    }
                }
            }
        }

        // A match whose text is empty still counts as failure. For {"a":""} and path "a", the
        // result is false.
        return !string.IsNullOrEmpty(value);
    }
}
