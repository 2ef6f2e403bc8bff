using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization;
using System.Xml;
using Microsoft.Win32;

public static partial class ValnovanUtil
{
    /// <summary>
    /// Serialization helpers: keyword arrays, enum strings, DataContract text and the attribute driven registry serializer.
    /// </summary>
    public static class Serialization
    {
        /// <summary>
        /// Determines whether a keyword array (such as a device's capabilities) holds a keyword.
        /// </summary>
        /// <param name="keywords">The keywords; may be null, which holds no keyword.</param>
        /// <param name="kw">The keyword to look for.</param>
        /// <returns>True if one element equals the keyword as a whole, ignoring case.</returns>
        public static bool HasKeyword(string[] keywords, string kw)
        {
            return (keywords != null && Array.Exists(keywords, thisKeyword => string.Equals(thisKeyword, kw, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Adds a keyword to, or removes it from, a keyword array.
        /// </summary>
        /// <param name="keywords">The keywords; may be null.</param>
        /// <param name="kw">The keyword to add or remove.</param>
        /// <param name="present">True to add the keyword if missing, false to remove each element equal to it.</param>
        /// <returns>The array unchanged if it already agrees with <paramref name="present"/>, otherwise a new array.</returns>
        public static string[] SetKeyword(string[] keywords, string kw, bool present)
        {
            if (present == HasKeyword(keywords, kw))
            {
                return (keywords);
            }

            var newKeywords = new List<string>(keywords ?? new string[0]);

            if (present)
            {
                newKeywords.Add(kw);
            }
            else
            {
                newKeywords.RemoveAll(thisKeyword => string.Equals(thisKeyword, kw, StringComparison.OrdinalIgnoreCase));
            }

            return (newKeywords.ToArray());
        }

        /// <summary>
        /// Serializes an object to XML text with <see cref="DataContractSerializer"/>.
        /// </summary>
        /// <typeparam name="T">The declared type of the object.</typeparam>
        /// <param name="value">The object to serialize.</param>
        /// <param name="serialized">The XML text, or null on failure.</param>
        /// <returns>The exception that occurred, or null on success.</returns>
        public static Exception SafeDataContractSerializerSerialize<T>(T value, out string serialized)
        {
            serialized = null;
            try
            {
                var serializer = new DataContractSerializer(typeof(T));
                using (var stringWriter = new StringWriter(CultureInfo.InvariantCulture))
                {
                    using (var xmlWriter = XmlWriter.Create(stringWriter, new XmlWriterSettings { Indent = true }))
                    {
                        serializer.WriteObject(xmlWriter, value);
                    }
                    serialized = stringWriter.ToString();
                }
                return (null);
            }
            catch (Exception exception)
            {
                return (exception);
            }
        }

        /// <summary>
        /// Deserializes an object from XML text written by <see cref="SafeDataContractSerializerSerialize{T}"/>.
        /// </summary>
        /// <typeparam name="T">The declared type of the object.</typeparam>
        /// <param name="serialized">The XML text.</param>
        /// <param name="value">The object read, or the default of <typeparamref name="T"/> on failure.</param>
        /// <returns>The exception that occurred, or null on success.</returns>
        public static Exception SafeDataContractSerializerDeserialize<T>(string serialized, out T value)
        {
            value = default(T);
            try
            {
                var serializer = new DataContractSerializer(typeof(T));
                using (var xmlReader = XmlReader.Create(new StringReader(serialized)))
                {
                    value = (T)serializer.ReadObject(xmlReader);
                }
                return (null);
            }
            catch (Exception exception)
            {
                value = default(T);
                return (exception);
            }
        }

        /// <summary>
        /// Converts enums to and from the strings of their <see cref="EnumMemberAttribute"/>, as the service's JSON uses them.
        /// </summary>
        public static class JsonEnumSerializer
        {
            /// <summary>
            /// Returns the <see cref="EnumMemberAttribute.Value"/> of an enum constant, or its name if it has none.
            /// </summary>
            /// <typeparam name="T">The enum type.</typeparam>
            /// <param name="value">The enum value.</param>
            /// <returns>The string form; for a value that is no single constant, its ToString().</returns>
            public static string GetStringForEnum<T>(T value) where T : struct
            {
                var name = Enum.GetName(typeof(T), value);

                if (name == null)
                {
                    return (value.ToString());
                }

                var enumMember = (EnumMemberAttribute)Attribute.GetCustomAttribute(typeof(T).GetField(name, BindingFlags.Public | BindingFlags.Static), typeof(EnumMemberAttribute), false);

                return ((enumMember != null && enumMember.Value != null) ? enumMember.Value : name);
            }

            /// <summary>
            /// Parses the string form of an enum constant: its <see cref="EnumMemberAttribute.Value"/> first, then its name, both ignoring case.
            /// </summary>
            /// <typeparam name="T">The enum type.</typeparam>
            /// <param name="text">The string; may be null.</param>
            /// <param name="defaultValue">The value returned when the string is null or matches no constant.</param>
            /// <returns>The matching constant, or <paramref name="defaultValue"/>.</returns>
            public static T GetEnumFromString<T>(string text, T defaultValue) where T : struct
            {
                if (text == null || !typeof(T).IsEnum)
                {
                    return (defaultValue);
                }

                var fields = typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static);

                foreach (var field in fields)
                {
                    var enumMember = (EnumMemberAttribute)Attribute.GetCustomAttribute(field, typeof(EnumMemberAttribute), false);
                    if (enumMember != null && string.Equals(enumMember.Value, text, StringComparison.OrdinalIgnoreCase))
                    {
                        return ((T)field.GetValue(null));
                    }
                }

                foreach (var field in fields)
                {
                    if (string.Equals(field.Name, text, StringComparison.OrdinalIgnoreCase))
                    {
                        return ((T)field.GetValue(null));
                    }
                }

                return (defaultValue);
            }
        }

        /// <summary>
        /// Serializes objects to and from a registry key, one value per member marked with one of the DataMember*Attribute classes.
        /// </summary>
        /// <remarks>
        /// <para>The members are the public and non-public instance properties and fields of the object's runtime type and of
        /// each of its base types. For a property declared again in a derived type (an override), the attribute of the most
        /// derived declaration that has one is used.</para>
        /// <para>Key paths start with HKLM\, HKLM64\ (64-bit view), HKCU\, HKCU64\, HKEY_LOCAL_MACHINE\ or HKEY_CURRENT_USER\.</para>
        /// <para>Storage: strings and URIs as REG_SZ; booleans as DWORD 0/1; integers and enums as DWORD, or QWORD when the value
        /// does not fit 32 bits; time spans as milliseconds, DWORD (QWORD when over 32 bits or negative).</para>
        /// </remarks>
        public static class Registry
        {
            /// <summary>
            /// Receives an error met while reading; reading then goes on with the next member.
            /// </summary>
            /// <param name="exception">The error.</param>
            /// <param name="context">What was being read, naming the key and value.</param>
            public delegate void SerializationErrorHandler(Exception exception, string context);

            /// <summary>
            /// Error handler that writes the error to <see cref="ValnovanUtil.Logger.globalLogger"/>.
            /// </summary>
            public static readonly SerializationErrorHandler loggerErrorHandler = LogError;

            /// <summary>
            /// Implemented by a member type that reads and writes itself (see <see cref="DataMemberCustomAttribute"/>).
            /// </summary>
            public interface ICustomSerialization
            {
                /// <summary>
                /// Writes this object to the key.
                /// </summary>
                /// <param name="key">The key, opened for writing.</param>
                /// <param name="keyPathname">The path of the key, as passed to the serializer.</param>
                /// <param name="defaultValue">The member's default value, or null if no defaults were given.</param>
                /// <returns>The exception that occurred, or null.</returns>
                Exception Serialize(RegistryKey key, string keyPathname, object defaultValue);

                /// <summary>
                /// Reads the object from the key, called on a new instance.
                /// </summary>
                /// <param name="key">The key, opened for reading.</param>
                /// <param name="keyPathname">The path of the key, as passed to the serializer.</param>
                /// <param name="defaultValue">Never null: the member's current value, or a new instance, giving values missing from the key.</param>
                /// <returns>The object to store in the member.</returns>
                object Deserialize(RegistryKey key, string keyPathname, object defaultValue);
            }

            /// <summary>
            /// Base of the attributes that mark a property or field for registry serialization.
            /// </summary>
            [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
            public abstract class DataMemberBaseAttribute : Attribute
            {
                private string property_ValueName;

                /// <summary>
                /// Name of the registry value; the member's name if null.
                /// </summary>
                public string ValueName
                {
                    get { return (this.property_ValueName); }
                    set { this.property_ValueName = value; }
                }
            }

            /// <summary>
            /// Stores a string member as REG_SZ.
            /// </summary>
            public sealed class DataMemberStringAttribute : DataMemberBaseAttribute
            {
            }

            /// <summary>
            /// Stores a bool member as DWORD 0 or 1 (reading also accepts QWORD and the strings true, false and numbers).
            /// </summary>
            public sealed class DataMemberBoolAttribute : DataMemberBaseAttribute
            {
            }

            /// <summary>
            /// Stores an integer or enum member as DWORD, or as QWORD when the value does not fit 32 bits.
            /// </summary>
            public sealed class DataMemberDwordAttribute : DataMemberBaseAttribute
            {
            }

            /// <summary>
            /// Stores a TimeSpan member as whole milliseconds: DWORD, or QWORD when over 32 bits or negative.
            /// </summary>
            public sealed class DataMemberTimespanAttribute : DataMemberBaseAttribute
            {
            }

            /// <summary>
            /// Stores a Uri member as REG_SZ of its original string; reading needs an absolute URI.
            /// </summary>
            public sealed class DataMemberUriAttribute : DataMemberBaseAttribute
            {
            }

            /// <summary>
            /// Marks a member whose value implements <see cref="ICustomSerialization"/> and so reads and writes itself.
            /// </summary>
            public sealed class DataMemberCustomAttribute : DataMemberBaseAttribute
            {
                private Type property_ObjectType;

                /// <summary>
                /// The type created, with its parameterless constructor, to read the member.
                /// </summary>
                public Type ObjectType
                {
                    get { return (this.property_ObjectType); }
                    set { this.property_ObjectType = value; }
                }
            }

            /// <summary>
            /// Marks an instance method <c>(RegistryKey key, string keyPathname)</c> run after the members were read from a key.
            /// </summary>
            [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
            public sealed class OnDeserializedAttribute : Attribute
            {
            }

            /// <summary>
            /// Writes the marked members of an object to a key, creating the key.
            /// </summary>
            /// <param name="obj">The object to write.</param>
            /// <param name="keyPathname">The key path, such as HKCU\SOFTWARE\Vendor\Product.</param>
            /// <param name="defaults">Optional object of the same type: a member equal to its value here is not stored, and
            /// a value stored earlier for it is deleted, so that reading over such defaults gives the object back. A null
            /// member always deletes its value.</param>
            /// <exception cref="Exception">Any error; nothing is caught.</exception>
            public static void SerializeObject(object obj, string keyPathname, object defaults = null)
            {
                if (obj == null)
                {
                    throw new ArgumentNullException("obj");
                }

                var customMembers = new List<KeyValuePair<MemberInfo, DataMemberBaseAttribute>>();

                using (var key = OpenKeyPath(keyPathname, true))
                {
                    foreach (var member in GetSerializedMembers(obj.GetType()))
                    {
                        if (member.Key is PropertyInfo && ((PropertyInfo)member.Key).GetGetMethod(true) == null)
                        {
                            continue;
                        }

                        if (member.Value is DataMemberCustomAttribute)
                        {
                            customMembers.Add(member);
                            continue;
                        }

                        var valueName = member.Value.ValueName ?? member.Key.Name;
                        var value = GetMemberValue(member.Key, obj);

                        if (value == null || (HasDefault(member.Key, defaults) && object.Equals(value, GetMemberValue(member.Key, defaults))))
                        {
                            key.DeleteValue(valueName, false);
                        }
                        else
                        {
                            WriteValue(key, valueName, member.Value, value);
                        }
                    }
                }

                // A custom serializer may open the key again by its path; under Mono closing one handle of a key
                // invalidates its other handles, so each custom member gets its own handle, opened last.
                foreach (var member in customMembers)
                {
                    var customValue = GetMemberValue(member.Key, obj) as ICustomSerialization;
                    if (customValue != null)
                    {
                        Exception exception;
                        using (var key = OpenKeyPath(keyPathname, true))
                        {
                            exception = customValue.Serialize(key, keyPathname, HasDefault(member.Key, defaults) ? GetMemberValue(member.Key, defaults) : null);
                        }

                        if (exception != null)
                        {
                            throw new SerializationException(string.Format(CultureInfo.InvariantCulture, "Could not write {0}.{1} to \"{2}\": {3}", member.Key.DeclaringType.Name, member.Key.Name, keyPathname, exception.Message), exception);
                        }
                    }
                }
            }

            /// <summary>
            /// Reads the marked members of an object from a key, laying the values present over an existing or new object.
            /// </summary>
            /// <typeparam name="T">The type of the object.</typeparam>
            /// <param name="keyPathname">The key path.</param>
            /// <param name="existing">The object to lay the values over; a new <typeparamref name="T"/> if null. A read-only
            /// object (<see cref="IReadOnly"/>) is cloned first, and the object returned is never read-only.</param>
            /// <param name="handler">If set, each error goes to it and reading goes on; if null, the first error is thrown.</param>
            /// <returns>The object read. When the key does not exist it is returned with no change and no OnDeserialized call.</returns>
            public static T DeserializeObject<T>(string keyPathname, T existing = null, SerializationErrorHandler handler = null) where T : class, new()
            {
                var result = MakeWritable(existing ?? new T());

                using (var key = OpenKeyPath(keyPathname, false))
                {
                    if (key != null)
                    {
                        FillObject(result, key, keyPathname, handler);
                    }
                }

                return (result);
            }

            /// <summary>
            /// Reads an object as <see cref="DeserializeObject{T}"/> does, throwing nothing.
            /// </summary>
            /// <typeparam name="T">The type of the object.</typeparam>
            /// <param name="keyPathname">The key path.</param>
            /// <param name="result">Never null: <paramref name="baseObject"/> (cloned if read-only), or a new
            /// <typeparamref name="T"/> if it is null, with the values present laid over; never read-only.</param>
            /// <param name="baseObject">The object to lay the values over; may be null.</param>
            /// <param name="handler">Receives each error; may be null to ignore them.</param>
            /// <returns>True if no error occurred (a missing key is no error).</returns>
            public static bool DeserializeObjectNoThrow<T>(string keyPathname, out T result, T baseObject, SerializationErrorHandler handler) where T : class, new()
            {
                var succeeded = true;
                SerializationErrorHandler failureNotingHandler = (exception, context) =>
                {
                    succeeded = false;
                    if (handler != null)
                    {
                        handler(exception, context);
                    }
                };

                result = MakeWritable(baseObject ?? new T());
                try
                {
                    result = DeserializeObject<T>(keyPathname, result, failureNotingHandler);
                }
                catch (Exception exception)
                {
                    failureNotingHandler(exception, string.Format(CultureInfo.InvariantCulture, "Reading registry key \"{0}\"", keyPathname));
                }

                return (succeeded);
            }

            /// <summary>
            /// Returns the registry value name that a property of an object is stored under.
            /// </summary>
            /// <param name="instance">The object; its runtime type is searched, most derived declaration first.</param>
            /// <param name="propertyName">The property's name.</param>
            /// <returns>The attribute's ValueName, or <paramref name="propertyName"/> if the property has no attribute or no ValueName.</returns>
            public static string GetSerializationValueName(object instance, string propertyName)
            {
                if (instance == null)
                {
                    throw new ArgumentNullException("instance");
                }

                foreach (var member in GetSerializedMembers(instance.GetType()))
                {
                    if (member.Key is PropertyInfo && member.Key.Name == propertyName)
                    {
                        return (member.Value.ValueName ?? propertyName);
                    }
                }

                return (propertyName);
            }

            /// <summary>
            /// Opens a key from a path such as HKLM64\SOFTWARE\Vendor.
            /// </summary>
            /// <param name="keyPathname">The key path.</param>
            /// <param name="create">True to create the key (opened writable), false to open it read-only.</param>
            /// <returns>The key, or null if it does not exist and <paramref name="create"/> is false.</returns>
            internal static RegistryKey OpenKeyPath(string keyPathname, bool create)
            {
                string subKeyPathname;
                using (var baseKey = OpenBaseKeyOfPath(keyPathname, out subKeyPathname))
                {
                    return (create ? baseKey.CreateSubKey(subKeyPathname) : baseKey.OpenSubKey(subKeyPathname, false));
                }
            }

            /// <summary>
            /// Opens the hive named at the start of a key path.
            /// </summary>
            /// <param name="keyPathname">The key path.</param>
            /// <param name="subKeyPathname">The rest of the path, below the hive.</param>
            /// <returns>The hive's base key, in the view the path names.</returns>
            internal static RegistryKey OpenBaseKeyOfPath(string keyPathname, out string subKeyPathname)
            {
                if (keyPathname == null)
                {
                    throw new ArgumentNullException("keyPathname");
                }

                var separator = keyPathname.IndexOf('\\');
                var rootName = (separator < 0) ? keyPathname : keyPathname.Substring(0, separator);
                subKeyPathname = (separator < 0) ? string.Empty : keyPathname.Substring(separator + 1).Trim('\\');

                if (subKeyPathname.Length == 0)
                {
                    throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Registry key path \"{0}\" names no key below the hive.", keyPathname), "keyPathname");
                }

                switch (rootName.ToUpperInvariant())
                {
                    case "HKLM":
                    case "HKEY_LOCAL_MACHINE":
                        return (RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default));
                    case "HKLM64":
                        return (RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64));
                    case "HKCU":
                    case "HKEY_CURRENT_USER":
                        return (RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default));
                    case "HKCU64":
                        return (RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64));
                    default:
                        throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Registry key path \"{0}\" starts with an unknown hive.", keyPathname), "keyPathname");
                }
            }

            /// <summary>
            /// Converts an integer or enum value to the DWORD (int) or QWORD (long) that stores it.
            /// </summary>
            /// <param name="value">The value.</param>
            /// <returns>An int when the value fits 32 bits (signed for signed types, unsigned for unsigned types), else a long.</returns>
            internal static object ToDwordOrQword(object value)
            {
                if (IsUnsigned(value.GetType()))
                {
                    var number = Convert.ToUInt64(value, CultureInfo.InvariantCulture);
                    return ((number <= uint.MaxValue) ? (object)unchecked((int)(uint)number) : (object)unchecked((long)number));
                }
                else
                {
                    var number = Convert.ToInt64(value, CultureInfo.InvariantCulture);
                    return ((number >= int.MinValue && number <= int.MaxValue) ? (object)(int)number : (object)number);
                }
            }

            /// <summary>
            /// Converts a stored DWORD, QWORD or string to an integer or enum type; a DWORD is read as unsigned for unsigned types.
            /// </summary>
            /// <param name="raw">The stored value.</param>
            /// <param name="type">The integer or enum type.</param>
            /// <returns>The value, boxed as <paramref name="type"/>.</returns>
            /// <exception cref="OverflowException">The value does not fit the type.</exception>
            internal static object FromDwordOrQword(object raw, Type type)
            {
                var underlyingType = type.IsEnum ? Enum.GetUnderlyingType(type) : type;
                object number;

                if (raw is string)
                {
                    if (type.IsEnum)
                    {
                        return (Enum.Parse(type, ((string)raw).Trim(), true));
                    }
                    number = ((string)raw).Trim();
                }
                else if (raw is int)
                {
                    number = IsUnsigned(type) ? (object)(ulong)unchecked((uint)(int)raw) : (object)(long)(int)raw;
                }
                else if (raw is long)
                {
                    number = IsUnsigned(type) ? (object)unchecked((ulong)(long)raw) : raw;
                }
                else
                {
                    throw new InvalidCastException(string.Format(CultureInfo.InvariantCulture, "A registry value of type {0} cannot be read as {1}.", raw.GetType().Name, type.Name));
                }

                var converted = Convert.ChangeType(number, underlyingType, CultureInfo.InvariantCulture);
                return (type.IsEnum ? Enum.ToObject(type, converted) : converted);
            }

            /// <summary>
            /// Converts a stored DWORD, QWORD or string ("true", "false" or a number) to a bool.
            /// </summary>
            /// <param name="raw">The stored value.</param>
            /// <returns>The bool.</returns>
            internal static bool ToBoolean(object raw)
            {
                bool parsed;
                long number;

                if (raw is int || raw is long)
                {
                    return (Convert.ToInt64(raw, CultureInfo.InvariantCulture) != 0);
                }
                else if (raw is string && bool.TryParse(((string)raw).Trim(), out parsed))
                {
                    return (parsed);
                }
                else if (raw is string && long.TryParse(((string)raw).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                {
                    return (number != 0);
                }

                throw new FormatException(string.Format(CultureInfo.InvariantCulture, "The registry value \"{0}\" is not a boolean.", raw));
            }

            /// <summary>
            /// Returns the bits of an enum value (sign-extended for signed enums).
            /// </summary>
            /// <param name="value">The enum value.</param>
            /// <returns>The bits.</returns>
            internal static ulong ToFlagBits(object value)
            {
                return (IsUnsigned(value.GetType()) ? Convert.ToUInt64(value, CultureInfo.InvariantCulture) : unchecked((ulong)Convert.ToInt64(value, CultureInfo.InvariantCulture)));
            }

            private static bool IsUnsigned(Type type)
            {
                var underlyingType = type.IsEnum ? Enum.GetUnderlyingType(type) : type;
                return (underlyingType == typeof(byte) || underlyingType == typeof(ushort) || underlyingType == typeof(uint) || underlyingType == typeof(ulong));
            }

            private static void LogError(Exception exception, string context)
            {
                var logger = Logger.globalLogger;
                if (logger != null)
                {
                    logger.WriteException(exception, context);
                }
            }

            /// <summary>
            /// Returns a writable object: the object itself, or for a read-only one a clone with readOnly cleared.
            /// </summary>
            private static T MakeWritable<T>(T obj) where T : class
            {
                var readOnlyObject = obj as IReadOnly;

                if (readOnlyObject == null || !readOnlyObject.readOnly)
                {
                    return (obj);
                }

                var cloneable = obj as ICloneable;
                var copy = (cloneable != null) ? (T)cloneable.Clone() : (T)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(obj, null);
                ((IReadOnly)copy).readOnly = false;
                return (copy);
            }

            /// <summary>
            /// Returns the marked properties and fields of a type and its base types with their attributes, most derived first.
            /// </summary>
            private static List<KeyValuePair<MemberInfo, DataMemberBaseAttribute>> GetSerializedMembers(Type type)
            {
                const BindingFlags MemberFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                var members = new List<KeyValuePair<MemberInfo, DataMemberBaseAttribute>>();
                var seenProperties = new HashSet<string>();

                for (var thisType = type; thisType != null && thisType != typeof(object); thisType = thisType.BaseType)
                {
                    foreach (var property in thisType.GetProperties(MemberFlags))
                    {
                        var attribute = (DataMemberBaseAttribute)Attribute.GetCustomAttribute(property, typeof(DataMemberBaseAttribute), false);
                        if (attribute != null && property.GetIndexParameters().Length == 0 && seenProperties.Add(property.Name))
                        {
                            members.Add(new KeyValuePair<MemberInfo, DataMemberBaseAttribute>(property, attribute));
                        }
                    }

                    foreach (var field in thisType.GetFields(MemberFlags))
                    {
                        var attribute = (DataMemberBaseAttribute)Attribute.GetCustomAttribute(field, typeof(DataMemberBaseAttribute), false);
                        if (attribute != null)
                        {
                            members.Add(new KeyValuePair<MemberInfo, DataMemberBaseAttribute>(field, attribute));
                        }
                    }
                }

                return (members);
            }

            private static bool HasDefault(MemberInfo member, object defaults)
            {
                return (defaults != null && member.DeclaringType.IsInstanceOfType(defaults));
            }

            private static object GetMemberValue(MemberInfo member, object obj)
            {
                var property = member as PropertyInfo;
                return ((property != null) ? property.GetGetMethod(true).Invoke(obj, null) : ((FieldInfo)member).GetValue(obj));
            }

            private static Type GetMemberType(MemberInfo member)
            {
                var property = member as PropertyInfo;
                return ((property != null) ? property.PropertyType : ((FieldInfo)member).FieldType);
            }

            /// <summary>
            /// Sets a member; returns false for a property with no setter.
            /// </summary>
            private static bool SetMemberValue(MemberInfo member, object obj, object value)
            {
                var property = member as PropertyInfo;

                if (property == null)
                {
                    ((FieldInfo)member).SetValue(obj, value);
                    return (true);
                }

                var setter = property.GetSetMethod(true);
                if (setter == null)
                {
                    return (false);
                }

                try
                {
                    setter.Invoke(obj, new object[] { value });
                }
                catch (TargetInvocationException invocationException)
                {
                    ExceptionDispatchInfo.Capture(invocationException.InnerException ?? invocationException).Throw();
                }
                return (true);
            }

            private static void WriteValue(RegistryKey key, string valueName, DataMemberBaseAttribute attribute, object value)
            {
                if (attribute is DataMemberBoolAttribute)
                {
                    key.SetValue(valueName, ((bool)value) ? 1 : 0, RegistryValueKind.DWord);
                }
                else if (attribute is DataMemberDwordAttribute)
                {
                    var stored = ToDwordOrQword(value);
                    key.SetValue(valueName, stored, (stored is int) ? RegistryValueKind.DWord : RegistryValueKind.QWord);
                }
                else if (attribute is DataMemberTimespanAttribute)
                {
                    var milliseconds = ((TimeSpan)value).Ticks / TimeSpan.TicksPerMillisecond;
                    var stored = (milliseconds >= 0 && milliseconds <= uint.MaxValue) ? (object)unchecked((int)(uint)milliseconds) : (object)milliseconds;
                    key.SetValue(valueName, stored, (stored is int) ? RegistryValueKind.DWord : RegistryValueKind.QWord);
                }
                else if (attribute is DataMemberUriAttribute)
                {
                    key.SetValue(valueName, ((Uri)value).OriginalString, RegistryValueKind.String);
                }
                else
                {
                    key.SetValue(valueName, Convert.ToString(value, CultureInfo.InvariantCulture), RegistryValueKind.String);
                }
            }

            private static object ReadValue(object raw, DataMemberBaseAttribute attribute, Type memberType)
            {
                if (attribute is DataMemberBoolAttribute)
                {
                    return (ToBoolean(raw));
                }
                else if (attribute is DataMemberDwordAttribute)
                {
                    return (FromDwordOrQword(raw, memberType));
                }
                else if (attribute is DataMemberTimespanAttribute)
                {
                    var text = raw as string;
                    if (text != null)
                    {
                        long milliseconds;
                        return (long.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out milliseconds) ? TimeSpan.FromTicks(milliseconds * TimeSpan.TicksPerMillisecond) : TimeSpan.Parse(text.Trim(), CultureInfo.InvariantCulture));
                    }
                    var storedMilliseconds = (raw is int) ? (long)unchecked((uint)(int)raw) : Convert.ToInt64(raw, CultureInfo.InvariantCulture);
                    return (TimeSpan.FromTicks(storedMilliseconds * TimeSpan.TicksPerMillisecond));
                }
                else if (attribute is DataMemberUriAttribute)
                {
                    return (new Uri(Convert.ToString(raw, CultureInfo.InvariantCulture), UriKind.Absolute));
                }
                else
                {
                    return (Convert.ToString(raw, CultureInfo.InvariantCulture));
                }
            }

            /// <summary>
            /// Lays the values present in a key over the object's members, then runs its OnDeserialized methods, base types first.
            /// </summary>
            private static void FillObject(object target, RegistryKey key, string keyPathname, SerializationErrorHandler handler)
            {
                var type = target.GetType();

                foreach (var member in GetSerializedMembers(type))
                {
                    var valueName = member.Value.ValueName ?? member.Key.Name;
                    try
                    {
                        var customAttribute = member.Value as DataMemberCustomAttribute;
                        if (customAttribute != null)
                        {
                            var existingValue = GetMemberValue(member.Key, target);
                            var defaultValue = customAttribute.ObjectType.IsInstanceOfType(existingValue) ? existingValue : Activator.CreateInstance(customAttribute.ObjectType);
                            var freshObject = (ICustomSerialization)Activator.CreateInstance(customAttribute.ObjectType);
                            var value = freshObject.Deserialize(key, keyPathname, defaultValue);
                            if (value != null)
                            {
                                SetMemberValue(member.Key, target, value);
                            }
                        }
                        else
                        {
                            var raw = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                            if (raw != null)
                            {
                                SetMemberValue(member.Key, target, ReadValue(raw, member.Value, GetMemberType(member.Key)));
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        if (handler == null)
                        {
                            throw;
                        }
                        handler(exception, string.Format(CultureInfo.InvariantCulture, "Reading registry value \"{0}\" of key \"{1}\" into {2}.{3}", valueName, keyPathname, member.Key.DeclaringType.Name, member.Key.Name));
                    }
                }

                var chain = new List<Type>();
                for (var thisType = type; thisType != null && thisType != typeof(object); thisType = thisType.BaseType)
                {
                    chain.Insert(0, thisType);
                }

                foreach (var thisType in chain)
                {
                    foreach (var method in thisType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (Attribute.IsDefined(method, typeof(OnDeserializedAttribute), false))
                        {
                            try
                            {
                                try
                                {
                                    method.Invoke(target, new object[] { key, keyPathname });
                                }
                                catch (TargetInvocationException invocationException)
                                {
                                    ExceptionDispatchInfo.Capture(invocationException.InnerException ?? invocationException).Throw();
                                }
                            }
                            catch (Exception exception)
                            {
                                if (handler == null)
                                {
                                    throw;
                                }
                                handler(exception, string.Format(CultureInfo.InvariantCulture, "Running {0}.{1} after reading registry key \"{2}\"", thisType.Name, method.Name, keyPathname));
                            }
                        }
                    }
                }
            }
        }
    }
}
