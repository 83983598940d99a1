// Stand-in for the protobuf-net fork's Serializer (the fork is not served). It hands on to the
// served protobuf-net, whose model is told the fields from this assembly's attributes.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using ProtoBuf.Meta;

namespace ProtoBuf.Extended
{
    public static class Serializer
    {
        private const BindingFlags MemberFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        private static readonly RuntimeTypeModel Model = RuntimeTypeModel.Create();
        private static readonly HashSet<Type> Prepared = new HashSet<Type>();

        public static void Serialize<T>(Stream destination, T instance)
        {
            Prepare(typeof(T));
            Model.Serialize(destination, instance);
        }

        public static T Deserialize<T>(Stream source)
        {
            Prepare(typeof(T));
            return Model.Deserialize<T>(source);
        }

        /// <summary>
        /// Adds a message type with this assembly's contract, and the message types its members
        /// hold, to the model before first use; protobuf-net would not infer them by itself.
        /// </summary>
        private static void Prepare(Type type)
        {
            lock (Prepared)
            {
                if (!Prepared.Add(type)) return;
                ProtoContractAttribute contract = type.GetCustomAttribute<ProtoContractAttribute>(false);
                if (contract == null || !type.IsClass) return;

                MetaType metaType = Model.Add(type, false);
                if (contract.Name != null) metaType.Name = contract.Name;
                foreach (MemberInfo member in type.GetMembers(MemberFlags))
                {
                    ProtoMemberAttribute attribute = member.GetCustomAttribute<ProtoMemberAttribute>(true);
                    if (attribute == null || (member.MemberType != MemberTypes.Property && member.MemberType != MemberTypes.Field)) continue;
                    AddField(metaType, member, attribute);
                    Prepare(ItemType(member is PropertyInfo property ? property.PropertyType : ((FieldInfo)member).FieldType));
                }
            }
        }

        private static void AddField(MetaType metaType, MemberInfo member, ProtoMemberAttribute attribute)
        {
            ValueMember field = metaType.AddField(attribute.Tag, member.Name);
            field.DataFormat = (ProtoBuf.DataFormat)attribute.DataFormat;
            field.IsRequired = attribute.IsRequired;
            if (attribute.Name != null) field.Name = attribute.Name;

            DefaultValueAttribute defaultValue = member.GetCustomAttribute<DefaultValueAttribute>(true);
            if (defaultValue != null) field.DefaultValue = defaultValue.Value;

            MethodInfo shouldSerialize = metaType.Type.GetMethod("ShouldSerialize" + member.Name, MemberFlags, null, Type.EmptyTypes, null);
            if (shouldSerialize != null && shouldSerialize.ReturnType == typeof(bool)) field.SetSpecified(shouldSerialize, null);
        }

        /// <summary>
        /// The element type of a repeated member, or the member's own type.
        /// </summary>
        private static Type ItemType(Type type)
        {
            if (type != typeof(string) && type != typeof(byte[]))
            {
                foreach (Type contract in type.GetInterfaces())
                {
                    if (contract.IsGenericType && contract.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                        return contract.GetGenericArguments()[0];
                }
            }
            return type;
        }
    }
}
