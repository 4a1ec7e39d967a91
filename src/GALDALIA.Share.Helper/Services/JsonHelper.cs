using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace GALDALIA.Share.Helper.Services
{
    /// <summary>
    /// Вспомогательный статический класс для безопасной сериализации и десериализации JSON 
    /// с использованием встроенного System.Web.Script.Serialization.JavaScriptSerializer.
    /// </summary>
    public static class JsonHelper
    {
        /// <summary>
        /// Lifts the serializer's default length limit, which otherwise makes long JSON strings
        /// throw and so come back as "{}" or default here.
        /// </summary>
        private static readonly JavaScriptSerializer _serializer = new JavaScriptSerializer
        {
            MaxJsonLength = int.MaxValue
        };

        /// <summary>
        /// Сериализует объект в строку JSON.
        /// </summary>
        public static string Serialize<T>(T obj)
        {
            // A null object and any serialization failure both give "{}", so "{}" alone does not
            // prove the object was written.
            if (obj == null) return "{}";

            try
            {
                // Простая и мгновенная сериализация через платформенный сериализатор
                return _serializer.Serialize(obj);
            }
            catch (Exception)
            {
                return "{}";
            }
        }

        /// <summary>
        /// Десериализует JSON строку в объект указанного типа.
        /// </summary>
        public static T? Deserialize<T>(string? json)
        {
            // Null, empty or whitespace input gives default without parsing: null for reference
            // types, zero for value types.
            if (string.IsNullOrWhiteSpace(json)) return default;

            try
            {
                // A malformed string or a type mismatch gives default, the same result as blank
                // input, so callers cannot tell the cases apart.
                return _serializer.Deserialize<T>(json);
            }
            catch (Exception)
            {
                return default;
            }
        }

        /// <summary>
        /// Десериализует JSON в словарь строка-объект для ручной обработки серверных ответов на лету.
        /// </summary>
        public static Dictionary<string, object?>? DeserializeDictionary(string? json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                return _serializer.Deserialize<Dictionary<string, object?>>(json);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Десериализует JSON-массив в массив объектов.
        /// </summary>
        public static object?[]? DeserializeList(string? json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                return _serializer.Deserialize<object?[]>(json);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Сохраняет объект в JSON файл на диске.
        /// </summary>
        public static void SaveToFile<T>(string filePath, T obj)
        {
            try
            {
                var dir = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // Errors from creating the folder, serializing or writing are swallowed, so a
                // failed save leaves no trace for the caller.
                var json = Serialize(obj);
                // Encoding.UTF8 writes a byte order mark at the start of the file; ReadAllText
                // with the same encoding skips it on load.
                File.WriteAllText(filePath, json, Encoding.UTF8);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Загружает объект из JSON файла на диске.
        /// </summary>
        public static T? LoadFromFile<T>(string filePath)
        {
            try
            {
                // A missing file gives default without reading anything.
                if (!File.Exists(filePath)) return default;
                var json = File.ReadAllText(filePath, Encoding.UTF8);
                return Deserialize<T>(json);
            }
            catch (Exception)
            {
                return default;
            }
        }
    }
}
