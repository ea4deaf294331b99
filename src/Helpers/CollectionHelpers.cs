/*
 * Dictionary, collection and string-list helpers: typed reads and writes on several dictionary
 * shapes, parsing of key=value strings, copying between NameValueCollection and dictionaries,
 * named-placeholder formatting, depth-first tree walks and a projection-based equality comparer.
 * Typed reads and conversions go through ReflectionHelper.ChangeType. The Type-based GetValue
 * passes targetType and the name GetValue to ReflectionHelper.InvokeGeneric.
 */
using System.Collections;
using System.Dynamic;
using System.Text.Json.Nodes;
using System.Web;

namespace Elvavex.Helpers;

public static class CollectionHelpers
{
    /// <summary>
    /// Copies into a List so the input array is left unchanged. An index equal to the array length
    /// appends, and an index outside 0..length throws ArgumentOutOfRangeException.
    /// </summary>
    public static string[] Insert(this string[] array, int index, string item)
    {
        var ret = new List<string>(array);
        ret.Insert(index, item);
        return ret.ToArray();
    }

    /// <summary>
    /// Allows you to retrieve strongly typed values from the dictionary
    /// </summary>
    /// <param name="nullValue">The value to return if the value doesn't exist</param>
    public static T GetValue<T, TValue>(this IDictionary<string, TValue> dict, string key, T nullValue = default)
    {
        if (dict == null)
            return nullValue;

        if (!dict.ContainsKey(key))
            return nullValue;

        // A key that is present is converted even when its stored value is null. nullValue is
        // returned only for a null dictionary or a missing key.
        return ReflectionHelper.ChangeType<T, TValue>(dict[key]);
    }

    public static object CreateDynamicObject(this IDictionary<string, object> dict)
    {
        var e = new ExpandoObject();
        var d = e as ICollection<KeyValuePair<string, object>>;
        // Adding through the ICollection view makes each key a member of the dynamic object.
        foreach (var kvp in dict)
            d.Add(kvp);
        return e;
    }

    public static object GetValue(this IDictionary<string, object> dict, string key, Type targetType, object nullValue)
    {
        // When nullValue is null, only the dictionary and key are passed; otherwise all three are
        // passed. The array goes by ref to InvokeGeneric.
        var args = nullValue == null ? new object[] { dict, key } : new object[] { dict, key, nullValue };
        return ReflectionHelper.InvokeGeneric(typeof(CollectionHelpers), null, new Type[] { targetType },
                                       nameof(CollectionHelpers.GetValue), ref args);
    }

    public static TValue GetValue<TValue>(this IDictionary<string, object> dict, string key)
    {
        return GetValue<TValue>(dict, key, default(TValue));
    }

    /// <summary>
    /// Allows you to retrieve strongly typed values from the dictionary
    /// </summary>
    /// <param name="nullValue">The value to return if the value doesn't exist</param>
    public static TValue GetValue<TValue>(this IDictionary<string, object> dict, string key, TValue nullValue)
    {
        if (!dict.ContainsKey(key))
            return nullValue;

        return ReflectionHelper.ChangeType<TValue, object>(dict[key]);
    }

    /// <summary>
    /// The value stored under the key, or nullValue when the key is missing.
    /// </summary>
    public static TValue GetValue<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key, TValue nullValue = default)
        => dict.TryGetValue(key, out var value) ? value : nullValue;

    /// <summary>
    /// Allows you to retrieve strongly typed values from the dictionary
    /// </summary>
    /// <param name="nullValue">The value to return if the value doesn't exist</param>
    public static TResult GetValue<TKey, TValue, TResult>(this IDictionary<TKey, TValue> dict, TKey key, TResult nullValue)
    {
        if (!dict.ContainsKey(key))
            return nullValue;

        return ReflectionHelper.ChangeType<TResult, TValue>(dict[key]);
    }

    public static TValue GetValue<TValue>(this IDictionary dict, object key,TValue nullValue = default)
    {
        if (dict == null)
            return nullValue;

        if (!dict.Contains(key))
            return nullValue;

        object value = dict[key];
        // A value already of type TValue is returned as is. A null value fails the type test and
        // so goes through ChangeType.
        if (value is TValue)
            return (TValue) value;

        return ReflectionHelper.ChangeType<TValue, object>(value);
    }

    /// <summary>
    /// Allows you to set strongly typed values in the dictionary
    /// </summary>
    public static void SetValue(this IDictionary<string, object> dict, string key, Type targetType, object value)
    {
        // Converts to targetType first, then stores through the generic SetValue, which adds or
        // overwrites.
        SetValue(dict, key, ReflectionHelper.ChangeType(value, targetType));
    }

    /// <summary>
    /// Allows you to set strongly typed values in the dictionary
    /// </summary>
    public static IDictionary<TKey,TValue> SetValue<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key, TValue value)
    {
        // A null dictionary is returned as null without throwing. Otherwise the key is added if
        // absent or overwritten, and the same dictionary is returned for chaining.
        if (dict == null)
            return dict;

        if (!dict.ContainsKey(key))
            dict.Add(key, value);
        else
            dict[key] = value;

        return dict;
    }

    public static IDictionary SetValue(this IDictionary dict, object key, object value)
    {
        if (!dict.Contains(key))
            dict.Add(key, value);
        else
            dict[key] = value; 

        return dict;
    }
    /// <summary>
    /// Join for a string list using the given separator
    /// </summary>
    public static string Join(this IEnumerable<string> col, string separator, bool excludeEmpty = true)
    {
        // Only null and empty strings are dropped; whitespace-only strings are kept. Example:
        // ["a", "", null, "b"] with "," gives "a,b", or "a,,,b" when excludeEmpty is false.
        var src = excludeEmpty ? col.Where(it => !string.IsNullOrEmpty(it)) : col;
        return string.Join(separator, src.ToArray());
    }

    /// <summary>
    /// Join for a string list using the given separator
    /// </summary>
    public static string Join(this ICollection<string> col, string separator, bool excludeEmpty = true)
    {
        return Join(col.AsEnumerable(), separator, excludeEmpty);
    }

    /// <summary>
    /// Returns a dictionary from a delimited string, i.e. Key1=Value1;Key2=Value2...
    /// The last delimiter is optional
    /// </summary>
    public static Dictionary<string, string> GetDictionary(this string src, char itemSeparator = ';', char keySeparator = '=')
    {
        return src.GetDictionary<string>(itemSeparator, keySeparator);
    }

    /// <summary>
    /// Returns a dictionary from a delimited string, i.e. Key1=Value1;Key2=Value2...
    /// The last delimiter is optional
    /// </summary>
    public static Dictionary<string, TValue> GetDictionary<TValue>(this string src, char itemSeparator = ';', char keySeparator = '=')
        where TValue : class
    {
        var values = new Dictionary<string, TValue>();
        // RemoveEmptyEntries lets a trailing or doubled separator pass. Example: "a=1;b=;c;" gives
        // a="1", b=null and c=null. In "a=1=2" only "1" is kept. Keys are not trimmed, and a
        // repeated key throws FormatException.
        var pairs = src.Split(itemSeparator, StringSplitOptions.RemoveEmptyEntries);

        foreach (var pair in pairs)
        {
            string[] vals = pair.Split(keySeparator);
            if (vals.Length == 0)
                throw new FormatException("Invalid dictionary string format.");

            string key = vals[0];
            if(values.ContainsKey(key))
                throw new FormatException("Invalid dictionary string format - multiple same keys.");

            TValue val = null;
            if (vals.Length > 1 && !string.IsNullOrEmpty(vals[1]))
            {
                val =  ReflectionHelper.ChangeType<TValue, string>(vals[1]);
            }

            values.Add(key, val);
        }

        return values;
    }

    public static void UpdateValues(this System.Collections.Specialized.NameValueCollection valueCollection, object values)
    {
        if (values == null)
            return;

        string[] keys = null;
        string[] vals = null;

        // The source kinds are tried in order, and each later check runs only while keys is still
        // null, so the first matching kind wins. The IDictionary path casts every key to string
        // and throws InvalidCastException on any other key. Keys and values are paired by
        // position.
        if (values is System.Collections.Specialized.NameValueCollection)
        {
            keys = ((System.Collections.Specialized.NameValueCollection)values).AllKeys;
            vals = keys.Select(it => ((System.Collections.Specialized.NameValueCollection)values)[it]).ToArray();
        }

        if (keys == null && values is System.Collections.IDictionary)
        {
            keys = ((System.Collections.IDictionary)values).Keys.Cast<string>().ToArray();
            vals = ((System.Collections.IDictionary)values).Values.Cast<object>().Select(it => it == null ? null : it.ToString()).ToArray();
        }

        if (keys == null && values is IDictionary<string, object>)
        {
            keys = ((IDictionary<string, object>)values).Keys.ToArray();
            vals = ((IDictionary<string, object>)values).Values.Select(it => it == null ? null : it.ToString()).ToArray();
        }

        if (keys == null)
            throw new Exception(string.Format("Type '{0}' is not suported for values update.", values.GetType().FullName));

        for (int i = 0; i < keys.Count(); i++)
        {
            string val = vals[i];
            if (val == null)
                continue;
            // Null values are skipped, so the existing entry stays. Setting through the indexer
            // replaces every value already stored under that key.
            valueCollection[keys[i]] = val;
        }
    }

    /// <summary>
    /// UNIQUE 
    /// </summary>
    public static Dictionary<string, string> ToDictionary(this System.Collections.Specialized.NameValueCollection valueCollection)
    {
        // Null keys are dropped. Get joins multiple values with commas, so Add("a","1") followed
        // by Add("a","2") gives a="1,2".
        return valueCollection.AllKeys.Where(it => it != null).DistinctBy(it => it).ToDictionary(it => it, it => valueCollection.Get(it));
    }

    public static IDictionary<TKey, TValue> UpdateValues<TKey, TValue>(this IDictionary<TKey, TValue> dst, IDictionary<TKey, TValue> addedValues)
    {
        foreach (var val in addedValues)
            dst.SetValue(val.Key, val.Value);
        return dst;
    }

    public static string Format(this IDictionary<string, object> dict, string template)
    {
        if (string.IsNullOrEmpty(template))
            return template;

        if (!template.Contains("{"))
            return template;

        var valueList = new List<Object>();
        foreach (var key in dict.Keys)
        {
            // Each named placeholder becomes a positional one. Example: "{name} is {age:D3}" with
            // name="x" and age=5 becomes "{0} is {1:D3}" and formats to "x is 005". The key must
            // be followed by ':', ',' or '}', so key "name" does not match "{nameX}". Replace
            // rewrites every occurrence, so repeats share one index, and indexes follow the
            // dictionary's key order.
            var curRegEx = new System.Text.RegularExpressions.Regex("({)(" + System.Text.RegularExpressions.Regex.Escape(key) + ")([:,}])");
            var match = curRegEx.Match(template);
            if (match.Success)
            {
                template = curRegEx.Replace(template, "{" + valueList.Count + "$3");
                valueList.Add(dict[key]);
            }
        }

        return valueList.Any() ? string.Format(template, valueList.ToArray()) : template;
    }

    /// <summary>
    /// Gets a new item for a collection instance
    /// </summary>
    public static T NewItem<T>(this IEnumerable<T> collection) 
        where T : new() => (T)Activator.CreateInstance(typeof(T));

    public static IEnumerable<T> TreeTraversal<T>(T root, Func<T, IEnumerable<T>> children)
    {
        // Depth-first preorder: children are pushed in reverse so the first child is popped first.
        // Example: A with children B and C, where B has child D, yields A, B, D, C. children is
        // called lazily as the sequence is enumerated, and a node reachable by two paths is
        // yielded twice.
        var stack = new Stack<T>();
        stack.Push(root);

        while (stack.Count != 0)
        {
            T current = stack.Pop();
            foreach (T child in children(current).Reverse())
            {
                stack.Push(child);
            }

            yield return current;
        }
    }

    public static IEnumerable<T> TreeTraversal<T>(IEnumerable<T> rootItems, Func<T, IEnumerable<T>> children)
    {
        // Roots are pushed in order, so the last root and its subtree are yielded first: roots R1,
        // R2 give R2's subtree before R1's.
        var stack = new Stack<T>();

        foreach(var it in rootItems)
            stack.Push(it);

        while (stack.Count != 0)
        {
            T current = stack.Pop();
            foreach (T child in children(current).Reverse())
            {
                stack.Push(child);
            }

            yield return current;
        }
    }

    public static IEqualityComparer<TSource> CompareBy <TSource, TIdentity> (
      Func<TSource, TIdentity> identitySelector)
    {
        // Two items are equal when their selected identities are equal by object.Equals, so two
        // null identities match. A null identity hashes to 0. Example: pass an Id projection to
        // Distinct.
        return new DelegateComparer<TSource, TIdentity>(identitySelector);
    }
    private class DelegateComparer <T, TIdentity> : IEqualityComparer<T>
    {
        private readonly  Func<T, TIdentity> identitySelector;
        public DelegateComparer(Func<T, TIdentity> identitySelector)
        {
            this.identitySelector = identitySelector;
        }

        public bool Equals(T x, T y)
        {
            return object.Equals(identitySelector.Invoke(x), identitySelector.Invoke(y));
        }

        public int GetHashCode(T obj)
        {
            return identitySelector.Invoke(obj)?.GetHashCode() ?? 0;
        }
    }

    /// <summary>
    /// This removes and returns the last item, or default for a null or empty list.
    /// </summary>
    public static T Pop<T> (this List <T> list)
    {
        if (list == null || !list.Any())
            return default;
        T res = list.Last();
        list.RemoveAt(list.Count - 1);
        return res;
    }
}
