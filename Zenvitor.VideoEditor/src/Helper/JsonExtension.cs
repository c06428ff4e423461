/*
 * Converts objects to and from JSON text with Json.NET, writing $type names for the objects it
 * writes. JsonToString picks one of three serializer setups by its flags, two of which go through
 * Serialize. On any exception it logs the error, submits it through App.SubmitLog and returns
 * null. JsonFromString reads with type names enabled and resolves them through the nested
 * CustomSerializationBinder, which maps ClipTime's name to its type before falling back to the
 * default binder. StringToJsonFilter strips a fixed set of punctuation, symbol and space
 * characters from text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zenvitor.Media.Common;
using Zenvitor.VideoEditor.Helper;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using ServiceStack;

namespace Zenvitor.VideoEditor.Helper
{
    internal static class JsonExtension
    {
        /// <summary>
        /// Shared log4net logger for the serialization and deserialization failures below.
        /// </summary>
        static ILog AnotarLogger = LogManager.GetLogger(typeof(JsonExtension));
        public static string JsonToString(this object data, bool flag = true, bool QuoteName = true, Formatting format = Formatting.None,
            DefaultValueHandling defaultValueHandling = DefaultValueHandling.Ignore,
            TypeNameHandling TypeNameHandling = TypeNameHandling.All)
        {
            try
            {
                // QuoteName false takes precedence over flag, format and the handling arguments.
                // The output has unquoted property names and no indentation, which is not strict
                // JSON.
                if (QuoteName == false)
                {
                    return data.Serialize(null, false, Formatting.None);
                }
                if (flag)
                {
                    // PreserveReferencesHandling.All writes $id/$ref markers, so an object reached
                    // twice is written once and later occurrences refer back to it. Type names
                    // carry only the simple assembly name.
                    JsonSerializerSettings settings = new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                        DefaultValueHandling = defaultValueHandling,
                        TypeNameHandling = TypeNameHandling,
                        PreserveReferencesHandling = PreserveReferencesHandling.All,
                        TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple,
                    };
                    // Every "###" in the finished text becomes a comma, including inside string
                    // values.
                    return JsonConvert.SerializeObject(data, format, settings).Replace("###", ",");
                }
                // With flag false the output has quoted names, no indentation and a type name on
                // every object, and the handling arguments are not applied.
                return data.Serialize(null, true, Formatting.None);
            }
            catch (Exception ex)
            {
                // data may be null here; the null-conditional call then leaves the name part of
                // the message empty.
                AnotarLogger.Error("JsonToString: " + data?.GetType().Name, ex);
                App.SubmitLog(ex.ToString(), "JsonToString: " + data?.GetType().Name);
            }

            return null;
        }

        /// <summary>
        /// Writes o through a JsonTextWriter into a StringWriter and returns the collected text.
        /// quoteName controls whether property names get quotes, null members are dropped and
        /// objects carry $type names. Exceptions are not caught here and reach the caller.
        /// </summary>
        public static string Serialize(this object o, IContractResolver resolver = null, bool quoteName = false, Formatting format = Formatting.None)
        {
            StringWriter stringWriter = new StringWriter();
            JsonTextWriter jsonWriter = new JsonTextWriter(stringWriter)
            {
                QuoteName = quoteName,
                Formatting = format,
            };
            jsonWriter.StringEscapeHandling = StringEscapeHandling.Default;
            var jsonSeri = new JsonSerializer
            {
                ContractResolver = resolver,
                NullValueHandling = NullValueHandling.Ignore,
                Formatting = format,
                TypeNameHandling = TypeNameHandling.All,
                TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple
            };
            jsonSeri.Serialize(jsonWriter, o);
            return stringWriter.ToString();
        }

        /// <summary>
        /// Returns default(T) for null, empty or whitespace input and after any deserialization
        /// error, which is null for reference types despite the new() constraint. Errors are logged
        /// together with the full input text and reported through an ErrorBehvior record.
        /// </summary>
        public static T JsonFromString<T>(this string str, List<Type> types = null, DefaultValueHandling defaultValueHandling = DefaultValueHandling.Ignore) where T : new()
        {
            if (!string.IsNullOrWhiteSpace(str))
            {
                try
                {
                    JsonSerializerSettings settingsTypename = new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        DefaultValueHandling = defaultValueHandling,
                        TypeNameHandling = TypeNameHandling.All,
                        TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple,
                        SerializationBinder = CustomSerializationBinder.Instance
                    };

                    // Type names in the text decide which concrete types are created, resolved
                    // through CustomSerializationBinder.
                    return JsonConvert.DeserializeObject<T>(str, settingsTypename);
                }
                catch (Exception ex)
                {
                    AnotarLogger.Error("JsonFromString|" + str + "|", ex);
                    new BehaviorHelper.ErrorBehvior
                    {
                        error_name = "JsonFromString",
                        error_message = ex.Message,
                        error_detail = ex.ToString()
                    }.SetData();
                }
            }
            return default(T);
        }

        public static string StringToJsonFilter(this string str)
        {
            // Removes every character in the bracketed class, including spaces, brackets, dashes,
            // underscores, quotes and both Chinese and Latin punctuation. Letters and digits stay.
            // A null str makes Regex.Replace throw.
            return System.Text.RegularExpressions.Regex.Replace(str, @"[ \[ \] \^ \-_*×――(^)（^）$%~!@#$…&%￥—+=<>《》!！??？:：•`·、。，；,.;\""‘’“”-]", "");  //过滤掉特殊字符
        }

        sealed class CustomSerializationBinder : DefaultSerializationBinder
        {
            public new static readonly ISerializationBinder Instance = new CustomSerializationBinder();

            /// <summary>
            /// The lookup ignores case, so a typeName that differs from ClipTime's full name only
            /// in case still binds to ClipTime, and the assembly name is not checked for these
            /// entries.
            /// </summary>
            static readonly Dictionary<string, Type> TypeDictionary = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
            {
                { typeof(ClipTime).FullName, typeof(ClipTime)},
            };

            public override Type BindToType(string assemblyName, string typeName)
            {
                if (TypeDictionary.TryGetValue(typeName, out var type))
                {
                    return type;
                }
                return base.BindToType(assemblyName, typeName);
            }
        }
    }
}
