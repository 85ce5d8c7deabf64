// Stand-in for Microsoft.Management.Infrastructure: instances, properties, method parameters and errors as the package names them.
using System.Collections;
using Microsoft.Management.Infrastructure.Generic;

namespace Microsoft.Management.Infrastructure
{
    /// <summary>The error codes of the MI client API (values as in mi.h).</summary>
    public enum NativeErrorCode
    {
        Ok = 0,
        Failed = 1,
        AccessDenied = 2,
        InvalidNamespace = 3,
        InvalidClass = 5,
        NotFound = 6,
        TypeMismatch = 13,
        QueryLanguageNotSupported = 14,
        InvalidQuery = 15,
        MethodNotFound = 17,
    }

    public enum CimType
    {
        String = 14,
    }

    [Flags]
    public enum CimFlags : long
    {
        In = 0x2000,
    }

    public sealed class CimProperty(string name, object? value)
    {
        public string Name { get; } = name;

        public object? Value { get; } = value;
    }

    public sealed class CimInstance(IEnumerable<CimProperty> properties) : IDisposable
    {
        public CimKeyedCollection<CimProperty> CimInstanceProperties { get; } = new(p => p.Name, properties);

        public void Dispose()
        {
        }
    }

    public sealed class CimMethodParameter
    {
        private CimMethodParameter(string name, object? value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object? Value { get; }

        public static CimMethodParameter Create(string name, object? value, CimType type, CimFlags flags) => new(name, value);
    }

    public sealed class CimMethodParametersCollection() : CimKeyedCollection<CimMethodParameter>(p => p.Name, []), IDisposable
    {
        public void Dispose()
        {
        }
    }

    public sealed class CimMethodResult(IEnumerable<CimMethodParameter> outParameters) : IDisposable
    {
        public CimKeyedCollection<CimMethodParameter> OutParameters { get; } = new(p => p.Name, outParameters);

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A failed CIM operation: the MI result code, and error data carrying the Windows or WMI code
    /// (<c>error_Code</c>) as MSFT_WmiError does.
    /// </summary>
    public sealed class CimException(NativeErrorCode code, uint windowsCode, string message) : Exception(message)
    {
        public NativeErrorCode NativeErrorCode { get; } = code;

        public CimInstance ErrorData { get; } = new([new CimProperty("error_Code", windowsCode)]);
    }
}

namespace Microsoft.Management.Infrastructure.Generic
{
    /// <summary>Items by name, ignoring case; a missing name gives null.</summary>
    public class CimKeyedCollection<T>(Func<T, string> key, IEnumerable<T> items) : IEnumerable<T>
        where T : class
    {
        private readonly List<T> _items = [.. items];

        public T? this[string name] => _items.FirstOrDefault(i => string.Equals(key(i), name, StringComparison.OrdinalIgnoreCase));

        public void Add(T item) => _items.Add(item);

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
