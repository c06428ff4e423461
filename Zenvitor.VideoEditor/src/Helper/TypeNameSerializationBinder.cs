/*
 * Maps types to assembly-qualified names and back for serialization that uses a
 * SerializationBinder.
 */
using System;
using System.Runtime.Serialization;

namespace Zenvitor.VideoEditor.Helper
{
    public class TypeNameSerializationBinder : SerializationBinder
    {
        public string TypeFormat { get; }

        public TypeNameSerializationBinder(string typeFormat = "")
        {
            TypeFormat = typeFormat;
        }

        public override void BindToName(Type serializedType, out string assemblyName, out string typeName)
        {
            assemblyName = serializedType.Assembly.FullName;
            typeName = serializedType.FullName;
        }

        public override Type BindToType(string assemblyName, string typeName)
        {
            // format type name
            string resolvedTypeName = typeName + "," + assemblyName;

            // Rejoins the parts as "typeName,assemblyName", for example "A.B,Asm", and throws if
            // Type.GetType cannot resolve the result.
            return Type.GetType(resolvedTypeName, true);
        }
    }
}
