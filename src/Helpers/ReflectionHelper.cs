/*
 * Resolves types from name strings, reads and writes members by name or by lambda expression,
 * converts values between types, copies members between objects and rewrites expression trees.
 * FindType keeps a shared cache of resolved types and guards it with a lock. InvokeGeneric with
 * invokeMethod is the dispatch path that several non-generic helpers use to call their generic
 * overloads with runtime types: GetPropertyValue<D>, ChangeType(object, Type) and
 * InvokeMemberExpression<T>. SetProperties resolves dotted paths through GetProperty and converts
 * values through ConvertValueToPropertyType and ChangeType. The expression helpers build on
 * ReplaceVisitor, GetMemberExpressions and ParameterTypeVisitor.
 */
using Elvavex.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Linq.Expressions;

namespace Elvavex.Helpers
{
    public static class ReflectionHelper
    {

        /// <summary>
        /// Null means unset: the ReflectionAssemblies getter then falls back to the assemblies
        /// loaded in the current domain.
        /// </summary>
        private static IEnumerable<Assembly> reflectionAssemblies = null;

        public static IEnumerable<Assembly> ReflectionAssemblies
        {
            // While unset, each read asks the AppDomain again, so an assembly loaded after an
            // earlier call is included in later FindType scans. Assigning null restores this
            // behaviour.
            get { return reflectionAssemblies ?? AppDomain.CurrentDomain.GetAssemblies(); }
            set { reflectionAssemblies = value; }

        }
        /// <summary>
        /// Find Type, by fullname, cache found types
        /// </summary>
        /// <param name="typeName"></param>
        /// <returns></returns>
        private static Dictionary<string, Type> foundTypes = new Dictionary<string, Type>();
        /// <summary>
        /// Resolves a name in three steps: it splits off a bracketed generic argument list, tries
        /// Type.GetType, then scans ReflectionAssemblies. It returns null when nothing matches and
        /// no generic arguments were given. Every failure is rethrown as Exception, with the type
        /// name in the message and the cause as InnerException.
        /// </summary>
        public static Type FindType(string typeName, bool withCache = true)
        {
            // typeName is cut down to its base name below, so the input as given is kept for the
            // cache key and for the error messages.
            var originalTypeName = typeName;
            // The lock covers the whole resolution, including the recursive calls for generic
            // arguments. Monitor locks are re-entrant, so that recursion on the same thread does
            // not deadlock, but concurrent lookups run one at a time.
            lock (foundTypes)
            {
                // Cache lookup uses the full input string, including any generic argument list,
                // because typeName is trimmed below and the original is kept in originalTypeName as
                // the key. The withCache flag set to false skips this lookup.
                if (withCache && foundTypes.ContainsKey(typeName))
                    return foundTypes[typeName];

                // Both catch blocks wrap exceptions raised anywhere in this block, including
                // exceptions from the recursive argument lookups.
                try
                {

                    // Holds the resolved generic arguments in the order they appear in the name.
                    List<Type> genericTypes = new List<Type>();

                    // Only names like "List[Int32,String]" are split: everything after the first
                    // '[' up to the last ']' is split on the commas outside nested brackets, so a
                    // nested generic argument is resolved as a whole.
                    var g = typeName.IndexOf("[");
                    // The test is g > 0, so a name that starts with '[' is not treated as generic.
                    if (g > 0)
                    {
                        // Example: "Dictionary`2[System.String,List`1[System.Int32]]" gives the
                        // base "Dictionary`2" and the argument text
                        // "System.String,List`1[System.Int32]". The split then yields two
                        // arguments, and the second one is resolved recursively as a generic type
                        // itself.
                        var genericArgument = typeName.Substring(g + 1);
                        // If the text after '[' has no ']', LastIndexOf returns -1 and Substring
                        // throws. That exception is wrapped by the general catch below.
                        genericArgument = genericArgument.Substring(0, genericArgument.LastIndexOf("]"));
                        typeName = typeName.Substring(0, g);


                        // This uses .NET balancing groups: a comma counts only if the rest of the
                        // string has balanced brackets, which means it sits at depth zero. Empty
                        // pieces, such as one left by a trailing comma, are skipped.
                        foreach (var t in System.Text.RegularExpressions.Regex.Split(genericArgument, @",(?=(?:[^\[\]]|\[(?<d>)|\](?<-d>))*$(?(d)(?!)))"))
                            if (t.Length > 0)
                                genericTypes.Add(FindType(t, withCache));
                    }

                    // This overload returns null rather than throwing when the name is unknown. It
                    // resolves assembly-qualified names and names in the calling assembly or the
                    // core library.
                    Type found = Type.GetType(typeName);

                    if (found == null)
                    {
                        // An assembly whose GetTypes throws adds no types. A type matches on its
                        // short Name, FullName or ToString text. The first match in enumeration
                        // order wins, so two types with the same short name in different
                        // namespaces resolve to whichever is met first.
                        var ot = ReflectionAssemblies.SelectMany(s =>
                        {
                            try
                            {
                                return s.GetTypes();
                            }
                            catch (Exception e)
                            {
                                e.ToString();
                                return new Type[] { };
                            }
                        }).Where(p => p.Name == typeName || p.FullName == typeName || p.ToString() == typeName);

                        found = ot.FirstOrDefault();
                    }

                    // The base name must denote the open generic definition, such as "List`1".
                    // MakeGenericType throws if the argument count or constraints do not fit, and
                    // that exception is wrapped below.
                    if (genericTypes.Any())
                        found = found.MakeGenericType(genericTypes.ToArray());

                    // Only a found type is cached, so a type from an assembly loaded later is still
                    // found by a later call.
                    if (found != null)
                        foundTypes[originalTypeName] = found;
                    return found;

                }
                catch (ReflectionTypeLoadException ex)
                {
                    // Builds the message from each loader exception's message and stack trace,
                    // then keeps the original exception as InnerException.
                    string err = $"Error loading type '{originalTypeName}':\n\n";
                    foreach (var le in ex.LoaderExceptions)
                    {
                        err += "  LoaderException: " + le.Message + " " + le.StackTrace + "\n\n";
                    }

                    throw new Exception(err, ex);
                }
                catch (Exception ex)
                {
                    throw new Exception($"Error loading type '{originalTypeName}':\n\n", ex);
                }
            }
            
        }

        /// <summary>
        /// Uses the runtime type when an argument is non-null and the static type otherwise.
        /// Example: IsAssignableTo&lt;object, string&gt;("x") compares string with string and
        /// returns true.
        /// </summary>
        public static bool IsAssignableTo<S, T>(S value = default, T target = default)
        {
            var s = (value == null ? typeof(S) : value.GetType());
            var t = (target == null ? typeof(T) : target.GetType());
            return IsAssignableTo(s,t);
        }
        /// <summary>
        /// Reverses the argument order of Type.IsAssignableFrom, so it asks whether a value of
        /// sType can be stored in tType.
        /// </summary>
        public static bool IsAssignableTo(System.Type sType, System.Type tType)
        {
            return tType.IsAssignableFrom(sType); 
        }

        /// <summary>
        /// Finds all available types that are assignable to the given type
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static List<Type> GetDerivedTypes(this Type type)
        {           
            // This scans the AppDomain directly, so a value assigned to ReflectionAssemblies has
            // no effect here. The given type itself is excluded. Interfaces, abstract types and
            // open generics that pass IsAssignableFrom are included.
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();

            List<Type> types = new List<Type>();
            foreach (Assembly assembly in assemblies)
            {
                try
                {
                    var availableTypes = assembly.GetTypes().Where(t => t != type && type.IsAssignableFrom(t));
                    types.AddRange(availableTypes);
                }
                catch (ReflectionTypeLoadException ex)
                {
                    // On a partial load failure, ex.Types holds null for each type that could not
                    // load. The nulls are dropped and the types that did load are kept. Any other
                    // exception propagates.
                    var availableTypes = ex.Types.Where(t => t != null && t != type && type.IsAssignableFrom(t));
                    types.AddRange(availableTypes);
                }
            }

         
            return types;
        }

        /// <summary>
        /// Invoke Generic method
        /// </summary>
        /// <param name="type">Class type</param>
        /// <param name="genericTypes">generic method type parameters</param>
        /// <param name="methodName">method name</param>
        /// <returns>result of invoke</returns>
        public static object InvokeGeneric(this Type type, object target, Type[] genericTypes, string methodName)
        {
            // An empty argument array means only generic overloads with no parameters can match.
            object[] parameters = new object[] { };
            return InvokeGeneric(type, target, genericTypes, methodName, ref parameters);
        }


        /// <summary>
        /// Invoke Generic method
        /// </summary>
        /// <param name="type">Class type</param>
        /// <param name="genericTypes">generic method type parameters</param>
        /// <param name="methodName">method name</param>
        /// <param name="parameters">method parameters</param>
        /// <returns>result of invoke</returns>
        public static object InvokeGeneric(this Type type, object target, Type[] genericTypes, string methodName, ref object[] parameters)
        {
            if (genericTypes == null) throw new ArgumentNullException("genericType");
            if (!genericTypes.Any()) throw new ArgumentException("Parameter genericType cannot be empty.");
            if (string.IsNullOrEmpty(methodName)) throw new ArgumentNullException("methodName");
            if (type == null) throw new ArgumentNullException("type");
            // ~BindingFlags.DeclaredOnly sets every other flag, so public, non-public, static,
            // instance and inherited methods, including FlattenHierarchy, are all candidates.
            var methods = type.GetMethods(~BindingFlags.DeclaredOnly).Where(it => it.Name == methodName
            && it.IsGenericMethod
             && it.GetGenericArguments().Count() == genericTypes.Count()).Select(it => it.MakeGenericMethod(genericTypes)).ToArray();

            // Every candidate has already been closed over genericTypes. If a candidate's
            // constraints reject them, MakeGenericMethod throws before any candidate is tried. A
            // null target suits static methods. An exception thrown by the invoked method reaches
            // the caller wrapped in TargetInvocationException.
            if (invokeMethod(target, methods, out var result, parameters))
                return result;
            throw new Exception("Method " + methodName + " not found in " + type.Name);
        }
        /// <summary>
        /// Tries the candidates in order and invokes the first whose parameter count matches and,
        /// when there is more than one candidate, whose argument types fit. It returns false only
        /// if none qualifies. MethodBase.Invoke writes ref and out results back into the parameters
        /// array.
        /// </summary>
        static bool invokeMethod(object target, MethodBase[] methods, out object result, object[] parameters)
        {
            result = null;
            var parameterTypes = parameters.Select(it => it?.GetType()).ToArray();
            foreach (var met in methods)
            {
                var methodParameters = met.GetParameters();
                if (methodParameters.Length != parameters.Length)
                    continue;

                bool valid = true;
                // The type check runs only when there are several candidates. With a single
                // candidate, mismatched arguments go straight to Invoke, which throws
                // ArgumentException.
                if (methods.Count() > 1)
                {
                    //try to match the method that has the same parameter types
                    for (var i = 0; i < methodParameters.Length; i++)
                    {
                        // A null argument is accepted for any parameter type during matching.
                        if (parameters[i] == null)
                            continue;
                        var parameterType = methodParameters[i].ParameterType;
                        var argumentType = parameters[i].GetType();

                        if (parameterType.IsInstanceOfType(parameters[i]))
                            continue;
                        if (parameterType.IsAssignableFrom(argumentType))
                            continue;
                        valid = false;
                        break;
                    }
                }

                if (valid==false)
                    continue;

                // A constructor needs no target and returns the new instance.
                if (met is ConstructorInfo)
                    result = (met as ConstructorInfo).Invoke(parameters);
                else
                    result = met.Invoke(target, parameters);

                return true;               
            }

            return false;
        }

        static void convertParams(ref object[] parameters, Type[] types)
        {
            for (int i = 0; i < parameters.Length; i++)
            {
                parameters[i] = Convert.ChangeType(parameters[i], types[i]);
            }
        }
        /// <summary>
        /// Gets all attributes from given type
        /// </summary>
        /// <typeparam name="T">Return type of attribute</typeparam>
        /// <param name="type"></param>
        /// <returns>Collection of attributes</returns>
        public static IEnumerable<T> GetAttributes<T>(this Type type)
        {
            // inherit is true, so attributes declared on base classes count. The filter `is T`
            // also matches attributes derived from T or implementing it.
            var attributes = type.GetCustomAttributes(true);
            return attributes
                .Where(it => it is T)
                .Cast<T>();
        }

        /// <summary>
        /// Gets only first attribute
        /// </summary>
        /// <typeparam name="T">Return type of attribute</typeparam>
        /// <param name="type"></param>
        /// <returns>returns first attribute or null if nothing is found</returns>
        public static T GetAttribute<T>(this Type type)
        {
            var attributes = type.GetCustomAttributes(true);
            // Returns the first attribute that is a T, or null when there is none.
            return (T)attributes
                .FirstOrDefault(it => it is T);
        }

        /// <summary>
        /// Checks type has a specified attribute
        /// </summary>
        /// <typeparam name="A">Attribute to check</typeparam>
        /// <param name="type"></param>
        /// <param name="inherit"></param>
        /// <returns></returns>
        public static bool HasAttribute<A>(this Type type, bool inherit = true)
        {
            if (type == null) throw new ArgumentNullException("type");
            // With inherit true, an attribute on a base class also satisfies the check.
            return Attribute.IsDefined(type, typeof(A), inherit);
        }

        /// <summary>
        /// Gets attribute from property
        /// </summary>
        /// <typeparam name="T">Return type of attirubte</typeparam>
        /// <param name="type">Type of class where property belongs</param>
        /// <param name="propertyName">The property name</param>
        /// <returns></returns>
        public static T GetAttribute<T>(this Type type, string propertyName)
        {
            // Only public properties are searched, and the name must match exactly, with the same
            // case.
            return type.GetProperties()
                .FirstOrDefault(it => it.Name == propertyName).GetAttribute<T>();
        }

        /// <summary>
        /// Gets attribute from property
        /// </summary>
        /// <typeparam name="T">Return type of attirubte</typeparam>
        /// <param name="property">Property to get attribute from</param>
        /// <returns></returns>
        public static T GetAttribute<T>(this PropertyInfo property)
        {
            var attributes = property.GetCustomAttributes(true);
            return (T)attributes.FirstOrDefault(it => it is T);
        }

        public static string GetEnumDescription<T>(this T value)
           where T : System.Enum
        {
            Type type = value.GetType();
            // For a flags combination or an undefined value ToString gives text that is not a
            // field name, so GetField returns null and the text itself is returned.
            var fieldInfo = type.GetField(value.ToString());

            // Reads only a DescriptionAttribute applied directly to the enum field.
            var attributes = fieldInfo?.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false) as System.ComponentModel.DescriptionAttribute[];

            // Example: for Red marked [Description("Bright red")] it returns "Bright red". For a
            // member without the attribute it returns the member name, such as "Green".
            return attributes != null && attributes.Any() ? attributes.First().Description : value.ToString();
        }

        public static Dictionary<string, object> GetProperties(this object target, bool includeFields = true, bool includeNonPublic = false)
        {
            // A null target gives null, not an empty dictionary.
            if (target == null)
                return null;

            var dictionary = new Dictionary<string, object>();
            var type = target.GetType();
            // Only instance members are read. includeNonPublic adds non-public members but never
            // static ones.
            var flags = BindingFlags.Public | BindingFlags.Instance;
            if (includeNonPublic)
                flags |= BindingFlags.NonPublic;

            foreach (var p in type.GetProperties(flags))
                dictionary.SetValue(p.Name, p.GetValue(target));
            if (includeFields)
            {
                foreach (var p in type.GetFields(flags))
                    dictionary.SetValue(p.Name, p.GetValue(target));
            }
            return dictionary;
        }

        /// <summary>
        /// Each key may be a dotted path such as "Customer.Name", resolved through GetProperty. By
        /// default, values are converted with ConvertValueToPropertyType. Keys are handled in the
        /// dictionary's order, and assignments made before a missing key throws are not undone.
        /// With throwIfPropertyNotExist false, missing keys are skipped.
        /// </summary>
        public static void SetProperties(object src, Dictionary<string, object> values, Func<MemberInfo, object, object> valueConverter = null, bool throwIfPropertyNotExist = true)
        {
            if (src == null) throw new ArgumentNullException("src");
            if (valueConverter == null)
                valueConverter = (m, v) => ConvertValueToPropertyType(m, v);

            foreach (var prop in values)
            {
                object target = null;
                var m = GetProperty(src, prop.Key, out target);
                if (m != null)
                {
                    var v = valueConverter(m, prop.Value);

                    switch (m)
                    {
                        case PropertyInfo p:
                            // For a plain name GetProperty leaves target null, so src is written.
                            // For a path, target is the object that owns the last member.
                            p.SetValue(target ?? src, v);
                            break;
                        case FieldInfo f:
                            f.SetValue(target ?? src, v);
                            break;
                    }
                }
                else
                {
                    if (throwIfPropertyNotExist)
                        throw new Exception("Property " + prop.Key + " dont exists on " + src.GetType().Name);
                }
            }
        }

        /// <summary>
        /// You could access property chains, "Customer.Name" will return Customer.Name
        /// </summary>
        /// <param name="target"></param>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public static MemberInfo GetProperty(object target, string propertyName, out object propertyTarget)
        {
            // A dotted path is split at the first dot: the parent value is read with
            // GetPropertyValue, and the rest is resolved recursively against it. Example:
            // "Customer.Address.City" returns the City member, and propertyTarget becomes the
            // Address object.
            if (string.IsNullOrEmpty(propertyName)) throw new ArgumentNullException("propertyName");

            propertyTarget = null;
            if (propertyName.Contains("."))
            {
                string parent = propertyName.Substring(0, propertyName.IndexOf("."));
                propertyName = propertyName.Substring(parent.Length + 1);
                propertyTarget = GetPropertyValue<object, object>(target, parent);

                var result = GetProperty(propertyTarget, propertyName, out var child);

                // The deepest level of the recursion leaves child null, so the parent read at that
                // level stays as the owner.
                if (child != null)
                    propertyTarget = child;

                return result;
            }


            // A null target fails here with NullReferenceException. This includes a null
            // intermediate value on a path.
            var type = target.GetType();
            // Properties are looked up before fields. Both lookups include non-public and static
            // members.
            var m = type.GetProperty(propertyName, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static) as MemberInfo;
            if (m == null)
                m = type.GetField(propertyName, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);


            return m;
        }

        /// <summary>
        /// Gets the value of a specified property
        /// </summary>
        /// <remarks>
        /// You could use sub property sintax "Customer.Address.Name", in the future it could handle indexer
        /// </remarks>
        public static D GetPropertyValue<T, D>(this T target, string propertyName)
        {
            // A dotted path is handled by reading the first segment here and passing the rest to
            // GetPropertyValue<D>, which dispatches again using the parent's runtime type.
            if (string.IsNullOrEmpty(propertyName)) throw new ArgumentNullException("propertyName");

            PropertyInfo p;
            // Using the runtime type finds members declared on derived types. With a null target
            // only static members can be read, because GetValue(null) fails for instance members.
            var targetType = target?.GetType() ?? typeof(T);
            if (propertyName.Contains("."))
            {
                string parent = propertyName.Substring(0, propertyName.IndexOf("."));
                propertyName = propertyName.Substring(parent.Length + 1);
                var parentObj = GetPropertyValue<T, object>(target, parent);
                // If the parent value is null, GetPropertyValue<D> throws ArgumentNullException.
                return GetPropertyValue<D>(parentObj, propertyName);
            }
            else
            {

                p = targetType.GetProperty(propertyName, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
                // The (D) cast is a cast, not a conversion. For example, reading an int member as
                // long throws InvalidCastException.
                if (p != null) return (D)p.GetValue(target);

                var f = targetType.GetField(propertyName, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
                if (f != null) return (D)f.GetValue(target);


                throw new Exception($"Property or field '{propertyName}' not found on type '{targetType.Name}'");
            }

        }

        /// <summary>
        /// Calls GetPropertyValue&lt;T, D&gt; with T set to the target's runtime type.
        /// InvokeGeneric finds two two-argument generic methods with that name. Its type check
        /// keeps this one, because the expression overload's first parameter does not accept the
        /// target. Errors from the member read come back wrapped in TargetInvocationException.
        /// </summary>
        public static D GetPropertyValue<D>(this object target, string propertyName)
        {
            if (target == null) throw new System.ArgumentNullException("target");

            var parameters = new object[] { target, propertyName };

            var result = ReflectionHelper.InvokeGeneric(typeof(ReflectionHelper), null, new Type[] { target.GetType(), typeof(D) }, nameof(GetPropertyValue), ref parameters);

            return (D)result;
        }

        /// <summary>
        /// Sets the value for a specified property
        /// </summary>
        /// <remarks>
        /// You could use sub property sintax "Customer.Address.Name", in the future it could handle indexer
        /// </remarks>
        public static void SetPropertyValue<T, D>(this T target, string propertyName, D value) where T : class
        {
            // Unlike the getter, this handles neither dotted paths nor non-public members, because
            // GetProperty(name) searches public members only.
            if (string.IsNullOrEmpty(propertyName)) throw new ArgumentNullException("propertyName");
            if (target == null) throw new ArgumentNullException("target");

            var p = target.GetType().GetProperty(propertyName);
            if (p == null)
                throw new Exception("Cannot find property '{0}' in target object '{1}'".FormatWith(propertyName, target.GetType().FullName));

            object val = value;
            // The check uses the static type D, not the runtime type of value. Example: D is
            // string, value is "42" and the property is int, so ChangeType produces 42.
            if (!typeof(D).IsAssignableTo(p.PropertyType))
                val = value.ChangeType(p.PropertyType);

            p.SetValue(target, val);
        }
        public static object ConvertValueToPropertyType(MemberInfo mi, object value)
        {
            // Null passes through unchanged, and so does a value for a member that is neither a
            // property nor a field.
            if (value == null) return value;

            var from = value.GetType();
            Type to = null;
            switch (mi)
            {
                case PropertyInfo p:
                    to = p.PropertyType;
                    break;
                case FieldInfo f:
                    to = f.FieldType;
                    break;
            }

            if (to != null)
            {
                if (to.IsAssignableFrom(from))
                    return value;

                switch (value)
                {
                    case JsonElement je:
                        {
                            // The element's text is deserialized with default options, so JSON
                            // property names match case-sensitively. The JsonElement branch of
                            // ChangeType<T, S> is case-insensitive instead.
                            return JsonSerializer.Deserialize(je.ToString(), to);
                        }
                    default:
                        return value.ChangeType(to);
                }
            }
            return value;
        }
        /// <summary>
        /// Retrieve the type of returned information from different kind of objects (properties, fields, events).
        /// </summary>
        /// <param name="member"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        public static Type GetUnderlyingType(this MemberInfo member)
        {
            // Constructors, nested types and other member kinds throw ArgumentException.
            switch (member.MemberType)
            {
                case MemberTypes.Event:
                    return ((EventInfo)member).EventHandlerType;
                case MemberTypes.Field:
                    return ((FieldInfo)member).FieldType;
                case MemberTypes.Method:
                    return ((MethodInfo)member).ReturnType;
                case MemberTypes.Property:
                    return ((PropertyInfo)member).PropertyType;
                default:
                    throw new ArgumentException
                    (
                     "Input MemberInfo must be if type EventInfo, FieldInfo, MethodInfo, or PropertyInfo"
                    );
            }
        }

        public static void SetPropertyValueForExpression(this LambdaExpression propertyExpression, object target, object value)
        {
            // GetMemberExpressions visits outermost first, so for x => x.A.B.C the list is C, B,
            // A. Skipping the first and reading the rest backwards walks A then B, and C is set on
            // that result.
            List<MemberExpression> members = GetMemberExpressions(propertyExpression);

            foreach (var expression in members.Skip(1).Reverse()) //skip first
                target = ((PropertyInfo)expression.Member).GetValue(target);

            // The first entry is the outermost member, the one that is assigned. A body with no
            // member access leaves the list empty, and First throws.
            var info = (PropertyInfo)members.First().Member;
            info.SetValue(target, value);
        }
        /// <summary>
        /// Sets the value for a specified property
        /// </summary>
        /// <remarks>
        /// The expression could handle sub property sintax, "customer.address.Name" expression could evaluate the full chain
        /// </remarks>
        public static void SetPropertyValue<T, D>(this Expression<Func<T, D>> propertyExpression, T target, D value)
        {
            // GetPropertyInfo throws for a body that is not a property access, optionally wrapped
            // in Convert.
            if (propertyExpression == null) throw new ArgumentNullException("propertyExpression");

            var info = propertyExpression.GetPropertyInfo();

            // Fast path: the property is declared on T itself. A property inherited from a base
            // class, or one at the end of a chain such as x => x.Customer.Name, takes the
            // compiled-assignment path below.
            if(info!=null && info.DeclaringType == typeof(T))
            {
                info.SetValue(target, value);
                return;
            }

            Expression body = propertyExpression.Body;
            // Strips conversions, such as a boxing Convert, so the left side is the assignable
            // member access itself.
            while (body != null && body is UnaryExpression)
            {
                body = ((UnaryExpression)body).Operand;
            }


            var left= body;
            var r= Expression.Constant(value, typeof(D));
            Expression right = r;
            // Convert the constant to the property type when the types differ.
            if (info != null && typeof(D)!= info.PropertyType)
                right = Expression.Convert(r, info.PropertyType);

            // Use an Expression.Assign to equate the property expression with the
            // destination value.
            var assignExpression = Expression.Assign(left, right);

            // Compile and invoke the expression tree.
            Expression<Action<T>> setPropertyValue = Expression.Lambda<Action<T>>(assignExpression, propertyExpression.Parameters[0]);
            // The assignment is compiled on every call. In a chain, a null intermediate object
            // throws when the assignment is invoked.
            setPropertyValue.Compile().Invoke(target);
        }

        public static PropertyInfo GetPropertyInfo(this LambdaExpression property)
        {
            if (property == null) throw new ArgumentNullException("property");
            PropertyInfo p = null;
            // Accepts only a member body or a Convert around a member. For a chain it returns the
            // outermost property, for example Name for x => x.Customer.Name. A field access, a
            // method call or any other body throws.
            switch (property.Body)
            {
                case MemberExpression m:
                    p = m.Member as PropertyInfo;
                    break;
                case UnaryExpression u:
                    if (u.NodeType == ExpressionType.Convert)
                        p = (((UnaryExpression)property.Body).Operand as MemberExpression).Member as PropertyInfo;
                    break;
            }
            
            if (p == null)
                throw new Exception($"Property '{property.Body.ToString()}' not found.");

            return p;
        }
        public static string GetPropertyName<T, O>(this Expression<Func<T, O>> property)
        {
            // Gives the outermost property name only, for example "Name" for x => x.Customer.Name.
            return property.GetPropertyInfo()?.Name;
        }

        public static D GetPropertyValue<T, D>(this Expression<Func<T, D>> propertyExpression, T target)
        {
            if (propertyExpression == null) throw new ArgumentNullException("propertyExpression");


            // The expression is compiled again on every call.
            return propertyExpression.Compile().Invoke(target);
        }

        public static object ChangeType(this object source, Type targetType, IFormatProvider format = null)
        {
            // Null is returned as null for any target type, including value types.
            if (source == null) return source;

            var parameters = new object[] { source, format };
            // Only one method is named ChangeType with two generic arguments, so InvokeGeneric
            // invokes it without a type check. Conversion failures come back wrapped in
            // TargetInvocationException.
            var result = ReflectionHelper.InvokeGeneric(typeof(ReflectionHelper), null, new Type[] { targetType, source.GetType() },
                nameof(ChangeType), ref parameters);

            return result;
        }

        /// <summary>
        /// Changes System.Type
        /// </summary>
        /// <typeparam name="T">Target type</typeparam>
        /// <param name="source">Source object</param>
        /// <param name="format"></param>
        /// <returns></returns>
        public static T ChangeType<T, S>(this S source, IFormatProvider format = null)
        {
            // The static check is tried first. The runtime check then covers S = object holding,
            // for example, a string when T is string.
            if (typeof(T).IsAssignableFrom(typeof(S)))
                return (T)(object)source;
            if (source != null && typeof(T).IsAssignableFrom(source.GetType()))
                return (T)(object)source;

            // The raw JSON is deserialized with case-insensitive names. If that fails, the quotes
            // are trimmed and the text is converted as a string. Example: the JSON string "42"
            // with T = int makes the deserializer reject a string for an int, and the fallback
            // converts "42" to 42.
            if (source is JsonElement)
            {
                var raw = ((JsonElement)(object)source).GetRawText();
                try
                {
                    return JsonSerializer.Deserialize<T>(raw, new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });
                }
                catch
                {
                    return raw.Trim('"').ChangeType<T, string>(format);
                }
            }

            var t = typeof(T);

            // For Nullable<X>, a null source yields null. Otherwise conversion continues with X.
            if (t.IsGenericType && t.GetGenericTypeDefinition().Equals(typeof(Nullable<>)))
            {
                if (source == null) return (T)(object)null;
                t = Nullable.GetUnderlyingType(t);
            }

            // Enum.Parse accepts a member name or a numeric string, so a source of 2 becomes the
            // enum value 2.
            if (source != null && t.IsEnum)
               return (T)Enum.Parse(t, source.ToString());

            // Convert.ChangeType rejects the strings "0" and "1" for bool, so they are mapped
            // here. Other values, such as "true" or the integer 5, go on to Convert.
            if (t == typeof(bool))
            {
                if (source.ToString() == "0") return (T)(object)false;
                if (source.ToString() == "1") return (T)(object)true;
            }
            if ((t == typeof(decimal) || t == typeof(decimal?)) && source is string)
               return (T)(object)decimal.Parse(source.ToString(), format);

            // Converts to the unwrapped t, and falls back to the current thread culture when no
            // format is given, so "1,5" and "1.5" parse differently depending on culture.
            return (T)Convert.ChangeType(source, t, format ?? System.Threading.Thread.CurrentThread.CurrentCulture);
        }



        /// <summary>
        /// Makes a shallow copy: values are copied by reference, and a member matches only when it
        /// has the same name. Source properties must be public, readable and not indexers. Target
        /// properties must have a public setter. The filter is applied to the source member. If
        /// matching member types differ, SetValue throws.
        /// </summary>
        public static void ClonePropertiesAndFields(object src, object target, Func<MemberInfo, bool> filterProperties = null)
        {
            Type st = src.GetType();
            Type tt = target.GetType();
            var properties = st.GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (var sourceProperty in properties)
            {
                //only readble properties, indexers need an index to read
                if (sourceProperty.GetGetMethod() == null || sourceProperty.GetIndexParameters().Length > 0) continue;

                var targetProperty = tt.GetProperty(sourceProperty.Name);
                if (targetProperty == null || targetProperty.GetSetMethod() == null) continue;
                if (filterProperties != null && !filterProperties(sourceProperty)) continue;

                targetProperty.SetValue(target, sourceProperty.GetValue(src, null), null);
            }

            var fields = st.GetFields(BindingFlags.Public | BindingFlags.Instance);

            foreach (var field in fields)
            {
                // A source field with no public field of the same name on the target is skipped,
                // even if a property with that name exists.
                var f = tt.GetField(field.Name);
                if (f == null) continue;
                if (filterProperties != null && !filterProperties(field)) continue;

                f.SetValue(target, field.GetValue(src));
            }
        }

        public static void ClonePropertiesAndFields(object src, object target, params string[] excludeProperties)
        {
            // Names are compared exactly and apply to fields as well as properties. For example,
            // excluding "Id" leaves the target's Id untouched.
            ClonePropertiesAndFields(src, target, p => excludeProperties.All(it => it != p.Name));
        }

        /// <summary>
        /// Clone public properties and public fields (only exisiting properties and fields)
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static T Clone<T>(this T obj) where T : class, new() => obj.Clone(new T());

        /// <summary>
        /// Clone properties from source object to target object. Works for different kind of objects.
        /// </summary>
        /// <typeparam name="S"></typeparam>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public static T Clone<S, T>(this S obj, T result = default)
             where T : class
        {
            if (obj == null) return default;

            // An ICloneable<T> object supplies its own copy, and any result passed in is ignored.
            if (obj is ICloneable<T>)
                return (obj as ICloneable<T>).Clone();

            // The `as` cast yields null when ICloneable.Clone returns something that is not a T.
            if (obj is ICloneable)
                return (obj as ICloneable).Clone() as T;

            // A result passed in is filled in place and returned. Otherwise T needs a
            // parameterless constructor.
            result = result ?? Activator.CreateInstance<T>();
            // The cast selects the filter overload; an uncast null would be ambiguous with the
            // params string[] overload.
            ClonePropertiesAndFields(obj, result, (Func<MemberInfo, bool>)null);

            return result;
        }

        /// <summary>
        /// Clone public properties and public fields (only exisiting properties and fields)
        /// </summary>
        public static object Clone(object obj)
        {
            if (obj == null) return null;
            var objType = obj.GetType();

            if (obj is ICloneable)
                return (obj as ICloneable).Clone();

            // Needs a parameterless constructor on the runtime type. The copy is the same shallow
            // member copy that Clone<S, T> performs.
            object result = Activator.CreateInstance(objType);
            ClonePropertiesAndFields(obj, result, (Func<MemberInfo, bool>)null);

            return result;
        }



        public static string GetFullStackTrace(this Exception ex, bool outputInnerMessages = true)
        {
            StringBuilder builder = new StringBuilder();
            // Walks the InnerException chain from outermost to innermost. Only the first inner
            // exception of each level is followed, so the other inner exceptions of an
            // AggregateException are not listed.
            for (; ex != null; ex = ex.InnerException)
            {
                if (outputInnerMessages)
                {
                    builder.AppendLine(string.Format("Exception ({0}): {1}", ex.GetType().FullName, ex.Message));
                    builder.AppendLine("---------------------- StackTrace ---------------------------------");
                }
                builder.AppendLine(ex.StackTrace);
                builder.AppendLine();
            }
            return builder.ToString();
        }

        public static Expression<Func<T, object>> ToMemberOf<T>(this string name)
            where T : class
        {
            var parameter = Expression.Parameter(typeof(T), "e");
            // Builds one member access per dot-separated segment. Example: "Customer.Name" gives e
            // => (object)e.Customer.Name. A segment that names no member makes PropertyOrField
            // throw.
            var prop = name
                .Split('.')
                .Aggregate<string, Expression>(parameter, Expression.PropertyOrField);

            // Convert boxes value-type members so the lambda fits Func<T, object>.
            var convert = Expression.MakeUnary(ExpressionType.Convert, prop, typeof(object));
            return Expression.Lambda<Func<T, object>>(convert, parameter);
        }

        public static object CreateWithType<T>(this IPropertyAccessor<T> baseAccessor, Type targetType)
        {
            // Closes DescendantPropertyAccessor over T and targetType. The closed type must have a
            // constructor that accepts baseAccessor, or CreateInstance throws.
            var accessorType = typeof(DescendantPropertyAccessor<,>).MakeGenericType(typeof(T), targetType);

            return Activator.CreateInstance(accessorType, baseAccessor);
        }

        public static Expression<Func<T>> InvokeMemberExpression<M, T>(this Expression<Func<M, object>> property, M target, bool convertToFinal = true)
        {
            // Substitutes the target as a constant for the lambda parameter, giving a body that
            // needs no argument.
            var expression = property.Body.ReplaceExpression(property.Parameters[0], Expression.Constant(target, typeof(M)));


            // Only one outer Convert is removed. Example: p => (object)p.Age with T = int becomes
            // () => (int)person.Age.
            if (expression is UnaryExpression u && u.NodeType == ExpressionType.Convert)
                expression = u.Operand;

            if (convertToFinal)
                expression = Expression.MakeUnary(ExpressionType.Convert, expression, typeof(T));
            var result = Expression.Lambda<Func<T>>(expression);
            return result;
        }

        public static Expression<Func<T>> InvokeMemberExpression<T>(this LambdaExpression property, object target, bool convertToFinal = true)
        {
            if (property.Parameters.Count == 0) throw new ArgumentException("Expression does't have parameters");

            // A null target is rejected along with one whose runtime type does not fit the
            // parameter type.
            if (target == null || !target.GetType().IsAssignableTo(property.Parameters[0].Type)) throw new ArgumentException($"Cannot assing type {target?.GetType().Name ?? "unknown"} to {property.Parameters[0].Type.Name}");

            var parameters = new object[] { property, target, convertToFinal };
            // There is a single candidate, so no type check runs. The lambda's runtime type must
            // be Expression<Func<M, object>>, or Invoke throws ArgumentException.
            var r = ReflectionHelper.InvokeGeneric(typeof(ReflectionHelper), null, new Type[] { property.Parameters[0].Type, typeof(T) }, nameof(ReflectionHelper.InvokeMemberExpression), ref parameters);

            return r as Expression<Func<T>>;
        }


        /// <summary>
        /// Expression does not overload ==, so only nodes that are the very same instance as old
        /// are replaced.
        /// </summary>
        public static Expression ReplaceExpression(this Expression source, Expression old, Expression @new)
        {
            var visitor = new ReflectionHelper.ReplaceVisitor(old, @new);
            return visitor.Visit(source);
        }
        /// <summary>
        /// Visits every node through VisitFunc. The callback receives the base visit so it can go
        /// on into child nodes.
        /// </summary>
        public class ReplaceVisitor : ExpressionVisitor
        {
            private readonly Expression _from;
            private readonly Expression _to;
            public Func<Func<Expression, Expression>, Expression, Expression> VisitFunc { get; set; }
            public ReplaceVisitor(Expression from, Expression to)
            {
                _from = from;
                _to = to;
                // The base visit routes children back through the overridden Visit, so replacement
                // happens at every depth. A replaced node's own subtree is not visited.
                VisitFunc = (b, node) => (node == _from) ? _to : base.Visit(node);
            }

            /// <summary>
            /// The callback must call the visit function it is given to descend. Otherwise that
            /// subtree is returned unchanged.
            /// </summary>
            public ReplaceVisitor(Func<Func<Expression, Expression>, Expression, Expression> visitFunc)
            {
                VisitFunc = visitFunc;
            }

            public override Expression Visit(Expression node)
            {
                return VisitFunc(base.Visit, node);
            }
        }

        public static string GetFullPropertyName<T>(this Expression<Func<T, object>> property)
        {
            Expression body = property.Body;
            // Strips Convert and other unary wrappers so the text is the member chain itself.
            while (body != null && body is UnaryExpression)
            {
                body = ((UnaryExpression)body).Operand;
            }
            // Relies on the expression's ToString. Example: x => (object)x.Customer.Name gives
            // "x.Customer.Name", and removing "x." leaves "Customer.Name".
            var n = body.ToString();
            if (!property.Parameters[0].Name.IsNullOrEmpty(true) && n.StartsWith(property.Parameters[0].Name))
                n = n.Substring(property.Parameters[0].Name.Length + 1);

            return n;
        }



        /// <summary>
        /// Marker used as TSource: every parameter and every member access is retargeted to
        /// TTarget, whatever its type.
        /// </summary>
        public class AllTypeReplace { }
        /// <summary>
        /// Rewrites lambda parameters of type TSource into new parameters of type TTarget, and
        /// member accesses on TSource into TTarget's same-named public instance properties.
        /// Example: x =&gt; x.Id == 5 over A becomes a lambda over B.
        /// </summary>
        public class ParameterTypeVisitor<TSource, TTarget> : ExpressionVisitor
        {
            /// <summary>
            /// Holds the parameters of the lambda visited most recently; visiting a nested lambda
            /// replaces this list.
            /// </summary>
            ReadOnlyCollection<ParameterExpression> _parameters;
            protected override Expression VisitParameter(ParameterExpression node)
            {
                // With AllTypeReplace every parameter gets the target type, whatever its original
                // type; references in the body reuse the instance made for the enclosing lambda.
                if (typeof(TSource) == typeof(AllTypeReplace))
                    return _parameters?.FirstOrDefault(p => p.Name == node.Name) ?? Expression.Parameter(typeof(TTarget), node.Name);

                // References in the body are matched by name to the parameters already rewritten,
                // so they reuse the same ParameterExpression instances.
                var param = _parameters?.FirstOrDefault(p => p.Name == node.Name);

                if (param == null)
                {
                    // Parameters of other types keep their original node.
                    param = node.Type == typeof(TSource)
                        ? Expression.Parameter(typeof(TTarget), node.Name)
                        : node;
                }

                return param;
            }

            protected override Expression VisitLambda<T>(Expression<T> node)
            {
                // The parameters are visited before _parameters is set, so they are created fresh
                // and the body then reuses them.
                _parameters = VisitAndConvert(node.Parameters, nameof(VisitLambda));

                // Expression.Lambda infers the delegate type from the new parameter types and the
                // body type.
                return Expression.Lambda(Visit(node.Body), _parameters);
            }

            protected override Expression VisitMember(MemberExpression node)
            {
                // Only members declared exactly on TSource are mapped, not ones inherited from its
                // base types. TTarget must have a matching public instance property, or
                // MakeMemberAccess throws.
                if (node.Member.DeclaringType == typeof(TSource) || typeof(TSource) == typeof(AllTypeReplace))
                {
                    var target = typeof(TTarget).GetProperties(BindingFlags.Public | BindingFlags.Instance);
                    var field = target.FirstOrDefault(it => it.Name == node.Member.Name);
                    return Expression.MakeMemberAccess(Visit(node.Expression), field);
                }

                return base.VisitMember(node);
            }
        }
        public class ParameterTypeVisitor<TTarget> : ParameterTypeVisitor<AllTypeReplace, TTarget>
        {

        }
        public static Expression ChangeParamType<F,T>(this Expression expr)=> new ParameterTypeVisitor<F,T>().Visit(expr);

        public static Expression ChangeParamType<T>(this Expression expr) => new ParameterTypeVisitor<T>().Visit(expr);

        /// <summary>
        /// Returns the outermost member access, for example the Name access in x =&gt;
        /// x.Customer.Name, or null if there is none.
        /// </summary>
        public static MemberExpression GetMemberExpression(this Expression expr) => GetMemberExpressions(expr).FirstOrDefault();

        public static List<MemberExpression> GetMemberExpressions(this Expression expr)
        {
            List<MemberExpression> members = new List<MemberExpression>();
            // Records each node before descending into it, so the list is in pre-order. It
            // includes members found anywhere, such as inside method arguments.
            var v = new ReflectionHelper.ReplaceVisitor((visit, node) =>
            {
                if (node is MemberExpression)
                    members.Add(node as MemberExpression);
                return visit(node);
            });
            v.Visit(expr);

            return members;
        }
        /// <summary>
        /// Rebuilds only the outermost member on a new parameter: x =&gt; x.Customer.Name becomes p
        /// =&gt; p.Name. The member must belong to T or one of its base types, or MakeMemberAccess
        /// throws.
        /// </summary>
        public static Expression<Func<T, V>> GetFuncMemberExpression<T, V>(this Expression expr, bool allowConvert = true)
        {
            var m = expr.GetMemberExpression();
            if (m == null) return null;


            var p = Expression.Parameter(typeof(T), "p");
            Expression ex2 = Expression.MakeMemberAccess(p, m.Member);
            // Example: an int Age property with V = object becomes p => (object)p.Age. With
            // allowConvert false, a type mismatch returns null instead.
            if (ReflectionHelper.GetUnderlyingType(m.Member) != typeof(V))
            {
                if (!allowConvert) return null;
                ex2 = Expression.Convert(ex2, typeof(V));
            }
            return Expression.Lambda<Func<T, V>>(ex2, p);
        }
    }
}
