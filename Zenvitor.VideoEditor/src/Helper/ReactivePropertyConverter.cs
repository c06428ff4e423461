/*
 * Serializes Reactive.Bindings properties for Json.NET by storing only the held value under a
 * single "Value" key, and restores a property by writing into the instance that is already being
 * populated. The value is stored as a text form chosen from the property's generic type argument:
 * a null marker, a string from JsonToString, or XAML from XamlWriter. ReadJson tries the matching
 * readers in turn, and a failure in one falls through to the next.
 */
using System;
using System.Linq;
using System.Windows.Markup;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Reactive.Bindings;
using ServiceStack;

namespace Zenvitor.VideoEditor.Helper
{
    public class ReactivePropertyConverter : JsonConverter
    {
        /// <summary>
        /// Values that are not IReactiveProperty produce no output at all.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value is IReactiveProperty reactiveProperty)
            {
                // Null is stored as the literal text <{x:Null}/>, because the doubled braces in
                // the interpolated string are escapes. ReadJson looks for that exact text.
                if(reactiveProperty.Value == null)
                {
                    JObject jObjectNull = new JObject();
                    jObjectNull.Add("Value", $"<{{x:Null}}/>");
                    jObjectNull.WriteTo(writer);
                    return;
                }
                // A property type with no generic argument gives null here, so its value goes to
                // the XAML branch.
                var valueType = reactiveProperty.GetType().GenericTypeArguments.FirstOrDefault();
                if (valueType != null)
                {
                    // The Namespace null check leaves types without a namespace to the
                    // IsSerializable test alone.
                    if (valueType.IsSerializable || valueType.Namespace?.StartsWith("Zenvitor.VideoEditor.Model") == true)
                    {
                        JObject jObject1 = new JObject();

                        jObject1.Add("Value", reactiveProperty.Value.JsonToString());

                        jObject1.WriteTo(writer);
                        return;
                    }
                }

                JObject jObject = new JObject();

                // XamlWriter.Save serializes the runtime value, not the declared type argument.
                jObject.Add("Value", XamlWriter.Save(reactiveProperty.Value));

                jObject.WriteTo(writer);
            }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Only an existing instance is filled. Without one, nothing is read, and the method
            // returns existingValue.
            if (existingValue is IReactiveProperty reactiveProperty)
            {
                var jObject = JObject.Load(reader);
                // WriteJson saves a value as XAML only when its type is neither serializable nor a
                // model type; markup found in a file for any other type is not given to the XAML
                // parser, which can build any object.
                var savedType = reactiveProperty.GetType().GenericTypeArguments.FirstOrDefault();
                var savedAsXaml = savedType == null || !(savedType.IsSerializable || savedType.Namespace?.StartsWith("Zenvitor.VideoEditor.Model") == true);

                try
                {
                    // Only string tokens take this path. Booleans, numbers and other non-string
                    // tokens give null here and go to the token-based path further down.
                    var valueStr = (jObject["Value"] as JValue)?.Value as string;
                    if (valueStr != null)
                    {
                        if (valueStr.StartsWith("<") && (savedAsXaml || string.Equals(valueStr, $"<{{x:Null}}/>")))
                        {
                            try
                            {
                                // A parse error falls through to the JSON conversion below rather
                                // than failing the read.
                                reactiveProperty.Value = string.Equals(valueStr, $"<{{x:Null}}/>") ? null : XamlReader.Parse(valueStr);
                                return existingValue;
                            }
                            catch { }
                        }
                        // A type without generic arguments throws here. The outer catch sends it
                        // to the token-based path.
                        var valueType = reactiveProperty.GetType().GenericTypeArguments[0];
                        if (valueType != null)
                        {
                            try
                            {
                                // The stored string is first parsed as JSON. AutoMappingUtils then
                                // maps the result to the type argument, with the type's
                                // TypeConverter as a fallback.
                                var jsonModel = valueStr.JsonFromString<object>();
                                try
                                {
                                    reactiveProperty.Value = ServiceStack.AutoMappingUtils.ConvertTo(jsonModel, valueType);
                                }
                                catch
                                {
                                    reactiveProperty.Value = System.ComponentModel.TypeDescriptor.GetConverter(valueType).ConvertFrom(jsonModel);
                                }
                            }
                            catch
                            {
                                // The string is not valid JSON here, so the raw text is converted
                                // directly. For example, "12" into an int.
                                try
                                {
                                    reactiveProperty.Value = ServiceStack.AutoMappingUtils.ConvertTo(valueStr, valueType);
                                }
                                catch
                                {
                                    reactiveProperty.Value = System.ComponentModel.TypeDescriptor.GetConverter(valueType).ConvertFrom(valueStr);
                                }
                            }
                            // This is also reached if both converters above failed, because their
                            // exceptions go to the outer catch only when thrown from this inner
                            // block.
                            return existingValue;
                        }
                    }
                }
                catch
                {

                }

                // For a string token, ToString gives its text. For a number token, it gives the
                // number written as text.
                var valueToken = jObject["Value"].ToString();
                if (valueToken.StartsWith("<") && (savedAsXaml || string.Equals(valueToken, $"<{{x:Null}}/>")))
                {
                    try
                    {
                        reactiveProperty.Value = string.Equals(valueToken, $"<{{x:Null}}/>") ? null : XamlReader.Parse(valueToken);
                        return existingValue;
                    }
                    catch (Exception) { }
                }
                try
                {
                    // A JSON boolean is assigned directly, without parsing.
                    if (jObject["Value"].Type == JTokenType.Boolean)
                    {
                        reactiveProperty.Value = (bool)jObject["Value"];
                        return existingValue;
                    }
                    var tType = existingValue.GetType().GenericTypeArguments[0];

                    var jsonObj = valueToken.JsonFromString<object>();

                    // A numeric value stored for an enum property, such as 2, becomes the enum
                    // member with that underlying value.
                    if (tType.IsEnum && jsonObj.IsNumeric())
                    {
                        reactiveProperty.Value = Enum.ToObject(existingValue.GetType().GenericTypeArguments[0], jsonObj);
                        return existingValue;
                    }
                    // A parsed number may not be a double, so it is converted. For example, 3
                    // becomes 3.0, which keeps the assignment from failing on a type mismatch.
                    if (tType == typeof(double))
                    {
                        reactiveProperty.Value = Convert.ToDouble(jsonObj);
                        return existingValue;
                    }
                    if (tType == typeof(decimal))
                    {
                        reactiveProperty.Value = Convert.ToDecimal(jsonObj);
                        return existingValue;
                    }
                    // Any other type takes the parsed object as is. If the setter rejects it, the
                    // catch leaves the property unchanged.
                    reactiveProperty.Value = (object)jsonObj;
                }
                catch (Exception)
                {
                }
            }
            return existingValue;
        }

        public override bool CanConvert(Type objectType)
        {
            // This matches every type that implements IReactiveProperty, including the non-generic
            // ones handled by the fallbacks above.
            return typeof(IReactiveProperty).IsAssignableFrom(objectType);
        }
    }
}
