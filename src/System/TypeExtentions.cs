using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

using VelraTro.Common;
using VelraTro.Model;




namespace System
{
    /// <summary>
    /// Type Extentions
    /// </summary>
    public static class TypeExtentions
    {
        /// <summary>
        /// The numeric types
        /// </summary>
        private static readonly HashSet<Type> _numericTypes;
        /// <summary>
        /// Simple value types
        /// </summary>
        private static readonly IList<Type> _simpleTypes;
        /// <summary>
        /// The cached child types per type
        /// </summary>
        private static readonly LazyConcurrentDictionary<Type, Type[]> TypeChildrens;

        /// <summary>
        /// Gets the type code.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        public static TypeCode GetTypeCode(this Type type) => Type.GetTypeCode(type);

        /// <summary>
        /// Determines whether [is value tuple] [the specified type].
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        public static bool IsValueTuple(this Type type)
        {
            // System.Tuple is a reference type, so this check keeps the reference tuples out.
            if (!type.IsValueType)
            {
                return false; // Early exit if it's not a value type
            }

            // The backtick prefix matches every arity, for example ValueTuple`2 for (int, string).
            // A generic parameter has a null FullName, so it yields false.
            return type.FullName?.StartsWith("System.ValueTuple`", StringComparison.Ordinal) ?? false;
        }


        /// <summary>
        /// Gets the type of the properties cache.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        public static PropertyInfo[] GetPropertiesCache(this Type type)
        {
            // The key hashes only the full name, and the method prefix stays in clear text. It
            // needs a distinct prefix from the descriptor cache so the two entries never collide.
            // Only public instance properties are cached.
            string key = nameof(GetPropertiesCache) + '_' + type.FullName.MD5();
            PropertyInfo[] propertyInfos = CacheHelper.Retrieve<PropertyInfo[]>(key);
            // A null result means the entry is not cached yet. Two callers racing here may both
            // compute and store the same array.
            if (null == propertyInfos)
            {
                propertyInfos = type.GetProperties();
                CacheHelper.Store(key, propertyInfos);
            }

            return propertyInfos;
        }


        /// <summary>
        /// Gets the type of the property descriptor collection cache.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        public static PropertyDescriptorCollection GetPropertyDescriptorCollectionCache(this Type type)
        {
            // The prefix and the name are hashed together, unlike the property-info key. The two
            // caches therefore use different key shapes.
            string key = ("GetPropertyDescriptorCollection" + '_' + type.FullName).MD5();
            PropertyDescriptorCollection propertyDescriptorCollection = CacheHelper.Retrieve<PropertyDescriptorCollection>(key);
            if (null == propertyDescriptorCollection)
            {
                // Descriptors come from TypeDescriptor, so registered type descriptor providers
                // can add or hide entries compared with plain reflection.
                propertyDescriptorCollection = TypeDescriptor.GetProperties(type);
                CacheHelper.Store(key, propertyDescriptorCollection);
            }

            return propertyDescriptorCollection;
        }



        /// <summary>
        /// Determines whether [is numeric type] [the specified type].
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        public static bool IsNumericType(this Type type) => _numericTypes.Contains(GetTypeToValidate(type));

        /// <summary>
        /// Determines whether [is date time type] [the specified type].
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        public static bool IsDateTimeType(this Type type) => typeof(DateTime) == GetTypeToValidate(type);

        /// <summary>
        /// Determines whether [is boolean type] [the specified type].
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        public static bool IsBooleanType(this Type type) => typeof(bool) == GetTypeToValidate(type);

        /// <summary>
        /// Determines whether [is numeric type] [the specified value].
        /// </summary>
        /// <typeparam name="TValue">The type of the value.</typeparam>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public static bool IsNumericType<TValue>(this TValue value) => _numericTypes.Contains(GetTypeToValidate(typeof(TValue)));

        /// <summary>
        /// Determines whether the specified type is nullable.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        public static bool IsNullable(this Type type) => type.GetTypeInfo().IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>);

        /// <summary>
        /// Gets the property by column name.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        public static PropertyInfo GetPropertyByColumnName(this Type type, string name)
        {
            // The exact property name is tried first and is case-sensitive. The column-attribute
            // scan below only runs when that lookup fails.
            PropertyInfo property = type.GetProperty(name);
            if (null == property)
            {
                object[]? attributes = null;
                foreach (PropertyInfo propertyInfo in type.GetProperties())
                {
                    attributes = propertyInfo.GetCustomAttributes(typeof(ColumnAttribute), true);
                    if (null != attributes)
                    {
                        // Column names are compared ignoring case, and a nameless column matches
                        // none. The first property in reflection order with a matching attribute wins.
                        if (attributes.Any(m => string.Equals(((ColumnAttribute)m).Name, name, StringComparison.OrdinalIgnoreCase)))
                        {
                            property = propertyInfo;
                            break;
                        }
                    }
                }
            }

            // This is null when neither the property name nor any ColumnAttribute matches.
            return property;
        }

        /// <summary>
        /// Gets the interface.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        public static Type GetInterface(this Type type)
        {
            Type? result = null;
            // A null type yields null here rather than throwing.
            IEnumerable<Type>? implementedInterfaces = type?.GetTypeInfo()?.ImplementedInterfaces;
            if (null != implementedInterfaces)
            {
                // The expected name is "I" plus the class name, compared ignoring case.
                result = implementedInterfaces.LastOrDefault(t => t.Name.Equals($"I{type.Name}", StringComparison.OrdinalIgnoreCase));
                if (null == result)
                {
                    // The leading "I" is stripped before the suffix test, so IService matches
                    // TaskService. A name that does not start with "I" is tested whole.
                    result = implementedInterfaces.LastOrDefault(t => type.Name.EndsWith(t.Name.StartsWith("I") ? t.Name.Remove(0, 1) : t.Name, StringComparison.OrdinalIgnoreCase));
                }

                if (null == result)
                {
                    result = implementedInterfaces.LastOrDefault();
                }

                // The order gives the preferred match first. For TaskService implementing
                // ITaskService, the first lookup returns ITaskService. If there is no exact match,
                // an interface named IService matches by suffix. Otherwise the last interface is
                // taken. If the pick is IDependency, the first listed interface replaces it.
                if (result != null && result.Name.Equals(typeof(IDependency).Name))
                {
                    // This can still return IDependency when it is the only implemented interface.
                    // The comparison is by simple name only, so any interface called IDependency
                    // triggers this branch.
                    result = implementedInterfaces.FirstOrDefault();
                }
            }

            // This is null when the type implements no interfaces.
            return result;
        }
        /// <summary>
        /// Implementeds the specified type.
        /// </summary>
        /// <typeparam name="TInterface">The type of the interface.</typeparam>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        public static bool Implemented<TInterface>(this Type type) => type.Implemented(typeof(TInterface));

        /// <summary>
        /// Implementeds the specified type.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="interfaceType">Type of the interface.</param>
        /// <returns></returns>
        public static bool Implemented(this Type type, Type interfaceType)
        {
            IEnumerable<Type>? types = type?.GetTypeInfo()?.ImplementedInterfaces;
            // Only exact type equality counts. A closed generic interface does not match its open
            // definition. A null type returns false.
            return null != types && types.Any(t => t != null && t == interfaceType);
        }

        /// <summary>
        /// Determines whether [is base type] [the specified type].
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        public static bool IsBaseType(this Type type)
        {
            // For byte[], ToString gives "System.Byte[]". Trimming the closing bracket leaves
            // "System.Byte[", which is the form compared here. Any value type also counts,
            // including enums and user structs.
            string typeName = type.ToString().TrimEnd(']');
            return typeName == "System.Byte[" || typeName == "System.String" || type.IsValueType;
        }

        /// <summary>
        /// Determines whether [is simple type] [the specified type].
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        public static bool IsSimpleType(this Type type)
        {
            // A nullable wrapper is unwrapped first, so int? counts as simple just like int. Enums
            // count too, regardless of their underlying type.
            type = Nullable.GetUnderlyingType(type) ?? type;
            return (type.IsPrimitive || _simpleTypes.Contains(type) || type.IsEnum);
        }

        /// <summary>
        /// Gets the child types.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        public static Type[] GetChildrenTypes(this Type type) => TypeChildrens.GetOrAdd(type, static t => typeof(TypeExtentions).GetCurrentAssembly().GetTypes().Where(x => !x.IsAbstract && x.IsClass && t.IsAssignableFrom(x)).ToArray());

        /// <summary>
        /// Gets the child types.
        /// </summary>
        /// <typeparam name="TType"></typeparam>
        /// <returns></returns>
        public static Type[] GetChildrenTypes<TType>() => TypeExtentions.GetChildrenTypes(typeof(TType));


        /// <summary>
        /// Gets the assembly that declares the type.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        public static Assembly GetCurrentAssembly(this Type type) => type.Assembly;

        /// <summary>
        /// Gets the type to validate.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        private static Type GetTypeToValidate(Type type) => Nullable.GetUnderlyingType(type) ?? type;


        /// <summary>
        /// Initializes the <see cref="TypeExtentions"/> class.
        /// </summary>
        static TypeExtentions()
        {
            // This set is for the numeric checks only. It leaves out char and bool, which still
            // appear among the simple types below.
            Type[] numericTypes = { typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint), typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal) };
            HashSet<Type> number_types = new HashSet<Type>();
            foreach (Type type in numericTypes)
            {
                number_types.Add(type);
            }
            _numericTypes = number_types;


            // The numeric types are repeated here because this list is checked independently of
            // _numericTypes. byte[] is included so that binary columns count as simple.
            _simpleTypes = new List<Type>
            {
                typeof(byte),
                typeof(sbyte),
                typeof(short),
                typeof(ushort),
                typeof(int),
                typeof(uint),
                typeof(long),
                typeof(ulong),
                typeof(float),
                typeof(double),
                typeof(decimal),
                typeof(bool),
                typeof(string),
                typeof(char),
                typeof(Guid),
                typeof(DateTime),
                typeof(TimeSpan),
                typeof(DateTimeOffset),
                typeof(byte[])
            };



            // Child-type lists are computed once per requested type and then reused. The scan
            // covers only the assembly that GetCurrentAssembly returns. A concrete class counts as
            // its own child.
            TypeChildrens = new LazyConcurrentDictionary<Type, Type[]>();
        }
    }
}
