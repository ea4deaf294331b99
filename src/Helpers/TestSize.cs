using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace Elvavex.Helpers;

public class TestSize<T>
{
    /// <summary>
    /// An object that has already been seen counts as one pointer. This prevents double counting
    /// and endless recursion on cyclic graphs.
    /// </summary>
    internal static long SizeOfClass(object thevalue, ModernObjectIdGenerator gen)
    {
        var objectId = gen.GetId(thevalue, out var firstTime);
        if (!firstTime)
            return System.IntPtr.Size;

        var type = thevalue.GetType();
        var fields = new List<FieldInfo>();
        while (type != null && type != typeof(object))
        {
            fields.AddRange(type.GetFields(
                BindingFlags.DeclaredOnly |
                BindingFlags.Public |
                BindingFlags.NonPublic |
                BindingFlags.Instance
            ));
            type = type.BaseType;
        }
        // Each field counts a pointer-sized slot plus the estimated size of its value, for
        // value-type fields too, so the result is a rough estimate.
        return fields.Select(it => System.IntPtr.Size + SizeOfObj(it.FieldType, it.GetValue(thevalue), gen)).Sum();
    }

    internal static long SizeOfObj(Type type, object thevalue, ModernObjectIdGenerator gen)
    {
        long s = 0;

        if (type.IsValueType)
        {
            var ut = Nullable.GetUnderlyingType(type) ?? type;
            if (ut.IsEnum)
                ut = Enum.GetUnderlyingType(ut);

            // Handle extra value types that Marshal.SizeOf does not support
            if (ut == typeof(DateTime)) return 8;
            if (ut == typeof(nint) || ut == typeof(nuint)) return System.IntPtr.Size;
            if (ut.IsGenericType && ut.GetGenericTypeDefinition() == typeof(ReadOnlyMemory<>)) return 24;

            // Marshal.SizeOf rejects generic and auto-layout structs such as KeyValuePair or
            // DateTimeOffset; their managed size is used instead.
            try { return Marshal.SizeOf(ut); }
            catch (ArgumentException) { return System.Runtime.CompilerServices.RuntimeHelpers.SizeOf(ut.TypeHandle); }
        }
        else
        {
            if (thevalue == null)
                return 0;

            if (thevalue is string)
                s = 32 + System.Text.Encoding.Default.GetByteCount(thevalue as string);
            else if (type.IsArray && type.GetElementType().IsValueType)
            {
                // Only the first dimension is counted, so multidimensional arrays are
                // underestimated.
                s = ((Array)thevalue).GetLength(0) * SizeOfObj(type.GetElementType(), null, gen);
            }
            else if (thevalue is Stream)
            {
                var stream = (Stream)thevalue;
                s = stream.CanSeek ? stream.Length : 0;
            }
            else if (thevalue is System.Collections.IEnumerable)
            {
                // Items are walked with the shared generator, so items that are shared or repeated
                // are counted in full only once.
                s += System.IntPtr.Size + (thevalue as System.Collections.IEnumerable).Cast<object>().Select(it => it == null ? 0 : SizeOfClass(it, gen ?? new())).Sum();
            }
            else if (type.IsClass)
            {
                s += SizeOfClass(thevalue, gen ?? new ModernObjectIdGenerator());
            }

            // Marshal.SizeOf is a last resort for values that no branch measured; types it cannot
            // handle count as 0.
            if (s == 0)
                try
                {
                    s = Marshal.SizeOf(thevalue);
                }
                catch
                {
                }

            return s;
        }
    }

    public static long SizeOf(T value)
    {
        return SizeOfObj(typeof(T), value, new());
    }
}

public class ModernObjectIdGenerator
{
    /// <summary>
    /// Gets the ID of the specified object. The first time an object is seen a new ID is assigned.  After that
    /// the id will always be the same.  
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="firstTime">If set, the object has not been seen before</param>
    /// <returns></returns>
    public long GetId(object obj, out bool firstTime)
    {
        if (obj == null)
            throw new ArgumentNullException("obj");

        // See if the object already exists.  
        if (_objectToIdMap.TryGetValue(obj, out long value))
        {
            firstTime = false;
            return value;
        }

        _currentId++;
        _objectToIdMap.Add(obj, _currentId);

        firstTime = true;
        return _currentId;
    }

    /// <summary>
    /// Clears all references so that memory can be collected.
    /// </summary>
    public void Clear() => _objectToIdMap.Clear();

    private long _currentId = 0;
    /// <summary>
    /// Reference equality is used so that objects with overridden Equals are still told apart by
    /// identity.
    /// </summary>
    private readonly Dictionary<object, long> _objectToIdMap = new Dictionary<object, long>(ReferenceEqualityComparer.Instance);
}
