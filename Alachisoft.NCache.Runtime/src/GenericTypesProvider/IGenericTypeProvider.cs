namespace Alachisoft.NCache.Runtime.GenericTypesProvider
{
    /// <summary>User code that names the generic types a cache serializes compactly.</summary>
    public interface IGenericTypeProvider
    {
        System.Type[] GetGenericTypes();

        /// <summary>Whether the field of the generic type is serialized with it.</summary>
        bool CheckIfSerializable(System.Type type, System.Reflection.FieldInfo fieldInfo);
    }
}
