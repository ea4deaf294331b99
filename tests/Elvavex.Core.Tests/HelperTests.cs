/*
 * Tests the library's static helper classes one area at a time: password hashing, VAT arithmetic,
 * compression, collections, reflection, expressions, IO, async, exceptions, logging, debugging,
 * caches, id generation, query ordering and SMTP settings. Most tests call the helpers directly,
 * with no host. The logging, cache and user-key tests create a Host, so that Environment.Current
 * can resolve services and PersistableCache starts empty. The debug test sets
 * DebugHelper.DebugService, which is shared static state, and puts it back to null when done.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using System.Text;
using System.Text.Json;
using Elvavex.Authentication;
using Elvavex.Common;
using Elvavex.Config;
using Elvavex.Contents;
using Elvavex.Helpers;
using Elvavex.Persistency;
using Elvavex.Services;
using Elvavex.Sites;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace Elvavex.Core.Tests;

public class HelperTests
{
    public class Address
    {
        public string City { get; set; }
    }

    public class Customer
    {
        public string Name { get; set; }
        public int Age { get; set; }
        public DayOfWeek Day { get; set; }
        public Address Address { get; set; } = new Address();
        public string Code;
    }

    public class Invoice
    {
        public Customer Buyer { get; set; } = new Customer();
    }

    /// <summary>
    /// The attribute points UserKeyGenerator at Heading, because this Article has no Title.
    /// </summary>
    [UserKey(nameof(Heading))]
    public class Article : ContentBase
    {
        public Article() : base(nameof(Article)) { }
        public string Heading { get; set; }
    }

    /// <summary>
    /// Clone appends " copy", so the test can tell that Clone&lt;T, T&gt; used this type's own
    /// Clone and not a copy made by reflection.
    /// </summary>
    public class Copyable : ICloneable<Copyable>
    {
        public string Value { get; set; }
        public Copyable Clone() => new Copyable { Value = Value + " copy" };
    }

    public class Named
    {
        public string Describe<T>() => typeof(T).Name;
    }

    public class DerivedNamed : Named { }

    /// <summary>
    /// Two overloads with the same name, so InvokeGeneric has to choose one by the number of
    /// arguments.
    /// </summary>
    public static class Generic
    {
        public static string Describe<T>(T value) => typeof(T).Name + ":" + value;
        public static string Describe<T>(T value, int times) => string.Concat(Enumerable.Repeat(value.ToString(), times));
    }

    class DetailedException : Exception, IDetailedInfoException
    {
        public string GetDetail(bool html) => html ? "<b>detail</b>" : "detail";
    }

    /// <summary>
    /// Records each call as a text entry, so the test can check which DebugHelper calls reached the
    /// service and in what order.
    /// </summary>
    class RecordingDebugService : IDebugService
    {
        public List<string> Entries { get; } = new();
        public bool IsEnabled => true;
        public void Log(object sender, string message) => Entries.Add(message);
        /// <summary>
        /// Returns a MemoryStream only because the caller needs something disposable to put in a
        /// using block.
        /// </summary>
        public IDisposable Step(string message) { Entries.Add("step " + message); return new MemoryStream(); }
        public void Measure(object sender, string message, Action action) { Entries.Add("measure " + message); action(); }
        public Task MeasureAsync(object sender, string message, Func<Task> action) { Entries.Add("async " + message); return action(); }
        public string GetLog() => string.Join(",", Entries);
        public void Clear() => Entries.Clear();
    }

    /// <summary>
    /// Acts as both logger and provider, so that every category writes into the one Lines list.
    /// </summary>
    class ListLogger : ILogger, ILoggerProvider
    {
        public List<string> Lines { get; } = new();
        public IDisposable BeginScope<TState>(TState state) => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            => Lines.Add($"{logLevel}:{formatter(state, exception)}");
        public ILogger CreateLogger(string categoryName) => this;
        public void Dispose() { }
    }

    [Fact]
    public void Passwords_hash_the_same_for_the_same_salt_only()
    {
        IPasswordProvider provider = new PasswordProvider();
        var salt = provider.GenerateSalt();
        // A new salt decodes to 16 bytes, and two calls give different salts.
        Assert.Equal(16, Convert.FromBase64String(salt).Length);
        Assert.NotEqual(salt, provider.GenerateSalt());
        Assert.Equal(provider.EncryptPassword("secret", salt), provider.EncryptPassword("secret", salt));
        // The same password gives the same hash only when the salt is the same.
        Assert.NotEqual(provider.EncryptPassword("secret", salt), provider.EncryptPassword("secret", provider.GenerateSalt()));

        // A short salt is repeated to the 64-byte key, a long one is cut to it.
        var shortSalt = Enumerable.Range(1, 8).Select(it => (byte)it).ToArray();
        // Byte i of the expanded key is shortSalt[i % 8]. For example, index 9 takes shortSalt[1],
        // which is 2.
        var repeated = Enumerable.Range(0, 64).Select(it => shortSalt[it % 8]).ToArray();
        Assert.Equal(provider.EncryptPassword("secret", Convert.ToBase64String(repeated)), provider.EncryptPassword("secret", Convert.ToBase64String(shortSalt)));
        var longSalt = Enumerable.Range(0, 70).Select(it => (byte)it).ToArray();
        // Only the first 64 of the 70 bytes count, so a salt of bytes 0 to 63 hashes the same as
        // the full 70.
        Assert.Equal(provider.EncryptPassword("secret", Convert.ToBase64String(longSalt[..64])), provider.EncryptPassword("secret", Convert.ToBase64String(longSalt)));
    }

    [Fact]
    public void Vat_is_added_removed_and_extracted()
    {
        // With a rate of 0.21: 100 × 1.21 = 121, and 121 / 1.21 = 100. The VAT is 121 − 100 = 21
        // when taken from the gross price, and 100 × 0.21 = 21 when taken from the net price. A
        // null price gives 0.
        Assert.Equal(121m, 100m.WithVat(0.21m));
        Assert.Equal(100m, 121m.WithoutVat(0.21m));
        Assert.Equal(21m, 121m.VatFromPriceWithVat(0.21m));
        Assert.Equal(21m, 100m.VatFromPriceWithoutVat(0.21m));
        Assert.Equal(0m, ((decimal?)null).WithVat(0.21m));
    }

    [Fact]
    public void Compressed_text_decompresses_to_the_same_text()
    {
        // The Czech letters check that characters outside ASCII survive the round trip. The 500
        // repeated x's make the text long enough that the compressed form is shorter.
        var text = "Příliš žluťoučký kůň úpěl ďábelské ódy " + new string('x', 500);
        var compressed = text.Compress();
        Assert.True(compressed.Length < text.Length);
        Assert.Equal(text, compressed.Decompress());
    }

    [Fact]
    public void Collection_helpers_parse_format_walk_and_update()
    {
        // Empty segments are skipped, and both "b=" and "c" map to null. A key that appears twice
        // throws FormatException.
        var dictionary = "a=1;b=;c;;".GetDictionary();
        Assert.Equal(new Dictionary<string, string> { ["a"] = "1", ["b"] = null, ["c"] = null }, dictionary);
        Assert.Throws<FormatException>(() => "a=1;a=2".GetDictionary());

        var values = new Dictionary<string, object> { ["name"] = "Ann", ["count"] = 5 };
        // A placeholder can carry a format: {count:D3} turns 5 into "005". A placeholder with no
        // matching key is left as written.
        Assert.Equal("Ann has 005", values.Format("{name} has {count:D3}"));
        Assert.Equal("no {match}", values.Format("no {match}"));
        Assert.Equal(5, values.GetValue<int>("count"));
        Assert.Equal(7, values.GetValue<int>("missing", 7));
        Assert.Equal("5", values.GetValue("count", typeof(string), null));
        // SetValue converts the text "6" to the given int type before storing it.
        values.SetValue("count", typeof(int), "6");
        Assert.Equal(6, values["count"]);

        var tree = new Dictionary<int, int[]> { [1] = new[] { 2, 5 }, [2] = new[] { 3, 4 }, [3] = new int[0], [4] = new int[0], [5] = new int[0] };
        // From root 1 the walk visits each node before its children, with children in their given
        // order. When two start items are given, the later one (5) comes out first and is followed
        // by 2 with its subtree.
        Assert.Equal(new[] { 1, 2, 3, 4, 5 }, CollectionHelpers.TreeTraversal(1, it => tree[it]));
        Assert.Equal(new[] { 5, 2, 3, 4 }, CollectionHelpers.TreeTraversal(new[] { 2, 5 }, it => tree[it]));

        var collection = new NameValueCollection { ["a"] = "old", ["b"] = "keep" };
        // A null value leaves "b" unchanged, and the int 3 is stored as the text "3". An argument
        // that is not a dictionary, such as 42, throws a plain Exception.
        collection.UpdateValues(new Dictionary<string, object> { ["a"] = "new", ["b"] = null, ["c"] = 3 });
        Assert.Equal(("new", "keep", "3"), (collection["a"], collection["b"], collection["c"]));
        Assert.Throws<Exception>(() => collection.UpdateValues(42));
        // The generic dictionary overload overwrites x, adds y and returns the dictionary.
        Assert.Equal(new Dictionary<string, int> { ["x"] = 2, ["y"] = 3 }, new Dictionary<string, int> { ["x"] = 1 }.UpdateValues(new Dictionary<string, int> { ["x"] = 2, ["y"] = 3 }));

        var list = new List<int> { 4, 9, 4 };
        // Pop removes and returns the last element, so {4, 9, 4} becomes {4, 9}. An empty list
        // returns default(int), which is 0.
        Assert.Equal(4, list.Pop());
        Assert.Equal(new[] { 4, 9 }, list);
        Assert.Equal(0, new List<int>().Pop());
        // The two customers with a null Name count as equal under CompareBy, so three customers
        // give 2 distinct ones.
        Assert.Equal(2, new[] { new Customer(), new Customer(), new Customer { Name = "Ann" } }.Distinct(CollectionHelpers.CompareBy<Customer, string>(it => it.Name)).Count());
    }

    [Fact]
    public void Reflection_helpers_find_invoke_convert_and_clone()
    {
        // The lookup accepts the runtime format for a generic type name, with a nested type
        // written as Outer+Inner. An unknown name returns null.
        Assert.Equal(typeof(List<Customer>), ReflectionHelper.FindType("System.Collections.Generic.List`1[Elvavex.Core.Tests.HelperTests+Customer]"));
        Assert.Null(ReflectionHelper.FindType("NoSuchType"));

        object[] one = { 4 };
        // With one argument the single-parameter overload is called, giving "Int32:4". With two
        // arguments the (T, int) overload repeats "ab" three times. A method name that does not
        // exist throws.
        Assert.Equal("Int32:4", typeof(Generic).InvokeGeneric(null, new[] { typeof(int) }, "Describe", ref one));
        object[] two = { "ab", 3 };
        Assert.Equal("ababab", typeof(Generic).InvokeGeneric(null, new[] { typeof(string) }, "Describe", ref two));
        Assert.Throws<Exception>(() => typeof(Generic).InvokeGeneric(null, new[] { typeof(int) }, "Missing"));
        // The generic instance method is found even though it is declared on the base class Named.
        Assert.Equal("Int32", typeof(DerivedNamed).InvokeGeneric(new DerivedNamed(), new[] { typeof(int) }, "Describe"));

        // Nullable targets, booleans given as "1", enum names, JsonElement objects and JSON
        // strings all convert. Decimal text is parsed with the NumberFormatInfo that is passed in,
        // here with a comma as the decimal separator.
        Assert.Equal(5, "5".ChangeType(typeof(int?)));
        Assert.Equal(true, "1".ChangeType(typeof(bool)));
        Assert.Equal(DayOfWeek.Friday, "Friday".ChangeType(typeof(DayOfWeek)));
        Assert.Null(ReflectionHelper.ChangeType<int?, object>(null));
        Assert.Equal(3, JsonDocument.Parse("{\"Age\":3}").RootElement.ChangeType<Customer, JsonElement>().Age);
        Assert.Equal(7, JsonDocument.Parse("\"7\"").RootElement.ChangeType<int, JsonElement>());
        Assert.Equal(1.5m, "1,5".ChangeType<decimal, string>(new NumberFormatInfo { NumberDecimalSeparator = ",", NumberGroupSeparator = " " }));
        // A value that the enum does not define gives its number as text.
        Assert.Equal("9", ((DayOfWeek)9).GetEnumDescription());

        var customer = new Customer { Name = "Ann", Age = 3, Code = "C1" };
        customer.Address.City = "Brno";
        var clone = customer.Clone();
        Assert.Equal(("Ann", 3, "C1"), (clone.Name, clone.Age, clone.Code));
        // The clone is shallow: the Address reference is copied, not the Address object.
        Assert.Same(customer.Address, clone.Address);
        Assert.Equal("v copy", new Copyable { Value = "v" }.Clone<Copyable, Copyable>().Value);
        Assert.Equal("Ann", ((Customer)ReflectionHelper.Clone((object)customer)).Name);

        // A dotted path walks nested properties, and a name that does not exist throws.
        // SetPropertyValue and SetProperties convert the text values to the property types, giving
        // the int 42 and the enum value Friday.
        Assert.Equal("Brno", customer.GetPropertyValue<string>("Address.City"));
        Assert.ThrowsAny<Exception>(() => customer.GetPropertyValue<string>("Missing"));
        customer.SetPropertyValue("Age", "42");
        Assert.Equal(42, customer.Age);
        ReflectionHelper.SetProperties(customer, new Dictionary<string, object> { ["Day"] = "Friday" });
        Assert.Equal(DayOfWeek.Friday, customer.Day);
    }

    [Fact]
    public void Expression_helpers_read_and_write_members()
    {
        var customer = new Customer { Name = "Ann" };
        Expression<Func<Customer, string>> city = it => it.Address.City;
        // The setter follows the path it.Address.City and writes into the Address object that
        // already exists.
        city.SetPropertyValue(customer, "Olomouc");
        Assert.Equal("Olomouc", customer.Address.City);
        var invoice = new Invoice();
        ((Expression<Func<Invoice, string>>)(it => it.Buyer.Address.City)).SetPropertyValueForExpression(invoice, "Praha");
        Assert.Equal("Praha", invoice.Buyer.Address.City);
        ((Expression<Func<Customer, string>>)(it => it.Name)).SetPropertyValue(customer, "Eve");
        Assert.Equal("Eve", customer.Name);
        // GetPropertyName gives only the last member. GetFullPropertyName gives the whole dotted
        // path, even through a lambda whose result is boxed to object.
        Assert.Equal("City", city.GetPropertyName());
        Assert.Equal("Address.City", ((Expression<Func<Customer, object>>)(it => it.Address.City)).GetFullPropertyName());
        Assert.Equal("Olomouc", "Address.City".ToMemberOf<Customer>().Compile()(customer));
        Assert.Equal("Eve", ((Expression<Func<Customer, object>>)(it => it.Name)).InvokeMemberExpression<Customer, string>(customer).Compile()());
        // The members come out from the last one in the chain to the first: City, then Address.
        Assert.Equal(new[] { "City", "Address" }, city.GetMemberExpressions().Select(it => it.Member.Name));
        Assert.Equal("Eve", typeof(Customer).GetProperty("Name").GetPropertyExpression<Customer>().Compile()(customer));
        Assert.Equal("Eve", ((LambdaExpression)((Expression<Func<Customer, string>>)(it => it.Name)).ChangeParamType<Customer>()).Compile().DynamicInvoke(customer));

        Expression<Func<int, bool>> positive = it => it > 0;
        Expression<Func<int, bool>> even = x => x % 2 == 0;
        var numbers = new[] { -2, -1, 1, 2 };
        // The two lambdas use different parameter names (it and x), so they are joined over one
        // parameter. For -2, -1, 1 and 2: And keeps 2. Or keeps -2, 1 and 2. Xor keeps -2, which
        // is even but not positive, and 1, which is positive but odd.
        Assert.Equal(new[] { 2 }, numbers.Where(positive.AddBooleanExpression(even, ExpressionBooleanOperation.And).Compile()));
        Assert.Equal(new[] { -2, 1, 2 }, numbers.Where(positive.AddBooleanExpression(even, ExpressionBooleanOperation.Or).Compile()));
        Assert.Equal(new[] { -2, 1 }, numbers.Where(positive.AddBooleanExpression(even, ExpressionBooleanOperation.Xor).Compile()));
    }

    [Fact]
    public void Io_helpers_copy_folders_check_files_and_hash()
    {
        // A unique temporary folder keeps runs apart, and the finally block deletes it.
        var root = Path.Combine(Path.GetTempPath(), "elvavex-io-" + Guid.NewGuid().ToString("N"));
        try
        {
            var source = Path.Combine(root, "source");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            Directory.CreateDirectory(Path.Combine(source, ".hidden"));
            File.WriteAllText(Path.Combine(source, "a.txt"), "new");
            File.WriteAllText(Path.Combine(source, ".secret"), "x");
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "b");
            File.WriteAllText(Path.Combine(source, ".hidden", "c.txt"), "c");
            var target = Path.Combine(root, "target");
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(target, "a.txt"), "old");

            // Passing false keeps the existing a.txt. The DirectoryInfo overload then overwrites
            // it. Files and folders whose names start with a dot are not copied.
            IOHelper.CopyDirectory(source, target, false);
            Assert.Equal("old", File.ReadAllText(Path.Combine(target, "a.txt")));
            new DirectoryInfo(source).CopyDirectory(target);
            Assert.Equal("new", File.ReadAllText(Path.Combine(target, "a.txt")));
            Assert.True(IOHelper.FileExists(Path.Combine(target, "sub", "b.txt")));
            Assert.False(IOHelper.FileExists(Path.Combine(target, ".secret")));
            Assert.False(Directory.Exists(Path.Combine(target, ".hidden")));
#pragma warning disable CS0618
            // With true, the paths are relative to the folder searched. Without it, they are full
            // paths.
            Assert.Equal(new[] { "a.txt", Path.Combine("sub", "b.txt") }, IOHelper.GetAllFiles(target, "*.txt", true).Order());
            Assert.Equal(new[] { Path.Combine(target, "a.txt"), Path.Combine(target, "sub", "b.txt") }, IOHelper.GetAllFiles(target, "*.txt").Order());
#pragma warning restore CS0618

            using var stream = new MemoryStream(Encoding.ASCII.GetBytes("123456789"));
            // The position is set to 5, yet the expected CRC-32 is the standard one for the whole
            // "123456789", and the saved file holds all nine characters. So both calls read from
            // the start of the stream.
            stream.Position = 5;
            Assert.Equal(0xCBF43926u, stream.GetCrc32());
            stream.SaveToFile(Path.Combine(root, "saved.txt"), true);
            Assert.Equal("123456789", File.ReadAllText(Path.Combine(root, "saved.txt")));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public async Task Async_helpers_run_raise_collect_and_lock()
    {
        Assert.Equal(5, AsyncHelper.RunSync(() => Task.FromResult(5)));
        // The task's exception comes through as its own type and not wrapped in
        // AggregateException.
        Assert.Throws<InvalidOperationException>(() => AsyncHelper.RunSync(() => Task.FromException(new InvalidOperationException())));
        Assert.Equal(6, Task.FromResult(6).AsyncResult());

        var raised = new List<int>();
        Func<int, Task> handlers = async it => { await Task.Yield(); lock (raised) raised.Add(it); };
        handlers += it => { lock (raised) raised.Add(it * 10); return Task.CompletedTask; };
        // Raise starts every handler of the multicast delegate and awaits them all. The first
        // handler yields before it adds, so the results are sorted before they are compared. Raise
        // on a null delegate does nothing.
        await handlers.Raise(2);
        Assert.Equal(new[] { 2, 20 }, raised.OrderBy(it => it));
        await ((Func<int, Task>)null).Raise(1);
        Func<int, string, Task> pair = (a, b) => { raised.Add(a + b.Length); return Task.CompletedTask; };
        // The two-argument overload passes both values: 1 plus the length of "ab" gives 3.
        await pair.Raise(1, "ab");
        Assert.Contains(3, raised);

        var lengths = await new[] { "a", "bbb" }.ToDictionaryAsync(it => it, async it => { await Task.Delay(1); return it.Length; });
        Assert.Equal(new Dictionary<string, int> { ["a"] = 1, ["bbb"] = 3 }, lengths);

        Task<AsyncHelper.AsyncLocker> second;
        using (var locker = await AsyncHelper.LockAsync())
        {
            // While the first lock is held, the second call stays pending. It completes once the
            // using block disposes the first lock. A token that is already cancelled makes
            // LockAsync throw.
            second = AsyncHelper.LockAsync();
            using (await AsyncHelper.LockAsync(10, CancellationToken.None)) { }
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => AsyncHelper.LockAsync(-1, new CancellationToken(true)));
            Assert.False(second.IsCompleted);
        }
        (await second).Dispose();
    }

    [Fact]
    public void Exception_details_list_every_inner_exception()
    {
        Exception error;
        try
        {
            try { throw new InvalidOperationException("inner problem"); }
            catch (Exception inner) { throw new Exception("outer problem", inner); }
        }
        catch (Exception ex) { error = ex; }

        // The plain text starts with the outer message, adds each inner message and separates them
        // with a line of '=' characters.
        var text = error.GetDetailedInfo();
        Assert.StartsWith("outer problem", text);
        Assert.Contains("inner problem", text);
        Assert.Contains("========", text);
        // The HTML form wraps the output in an error-detail div, with each message in its own
        // error-message div, and encodes markup inside messages.
        Assert.Contains("<div class=\"error-message\">inner problem</div>", error.GetDetailedInfo(true));
        Assert.StartsWith("<div class=\"error-detail\">\n<div class=\"error-message\">outer problem</div>", error.GetDetailedInfo(true));
        // An IDetailedInfoException supplies its own detail text in both forms.
        Assert.Equal("detail", new DetailedException().GetDetailedInfo());
        Assert.Equal("<b>detail</b>", new DetailedException().GetDetailedInfo(true));
        Assert.Contains("never thrown", new Exception("never thrown").GetDetailedInfo());
        Assert.Contains("a &lt;b&gt;", new Exception("a <b>").GetDetailedInfo(true));
    }

    [Fact]
    public void Log_helper_writes_through_the_registered_logger_factory()
    {
        var logger = new ListLogger();
        // The factory is registered with the host, and the helpers write through it.
        using (var host = new Host(s => s.AddSingleton<ILoggerFactory>(new LoggerFactory(new[] { logger }))))
        {
            this.LogMessage(LogLevel.Warning, "value {0}", 5);
            this.Debug("debug text");
            new Exception("failed").LogException<HelperTests>();
            new Exception("failed").LogException<HelperTests>("with message");
        }
        // LogMessage fills "{0}" with 5. Debug writes at Information level. LogException writes at
        // Error level, using the exception's message or the message passed in.
        Assert.Equal(new[] { "Warning:value 5", "Information:debug text", "Error:failed", "Error:with message" }, logger.Lines);

        var partial = new PartialLogger<HelperTests>(new Logger<HelperTests>(new LoggerFactory(new[] { logger })));
        partial.LogInformation("kept {Value}", 1);
        // With a null formatter, the entry is written as the level in brackets followed by the
        // state.
        partial.Log(LogLevel.Debug, default, "state", null, null);
        Assert.Contains("kept 1", partial.GetLog());
        Assert.Contains("[Debug] state", partial.GetLog());
        Assert.Contains("Information:kept 1", logger.Lines);
        // The entries go to the inner logger too, and GetLog gives only the text kept in this
        // instance, which Dispose clears.
        partial.Dispose();
        Assert.Equal("", partial.GetLog());
    }

    [Fact]
    public async Task Debug_helper_runs_with_and_without_a_debug_service()
    {
        // The static service is cleared first so that state left by another test cannot change
        // this one.
        DebugHelper.DebugService = null;
        var ran = 0;
        Assert.False(DebugHelper.IsEnabled);
        // With no service, the measured actions still run, Step returns null and GetLog returns a
        // fixed message.
        DebugHelper.MeasureTime(this, "off", () => ran++);
        await DebugHelper.MeasureTimeAsync(this, "off", () => { ran++; return Task.CompletedTask; });
        Assert.Null(DebugHelper.Step("off"));
        Assert.Equal("Logging disabled", DebugHelper.GetLog());

        var service = new RecordingDebugService();
        DebugHelper.DebugService = service;
        try
        {
            DebugHelper.Debug(this, "hello");
            DebugHelper.MeasureTime(this, "sync", () => ran++);
            await DebugHelper.MeasureTimeAsync(this, "async", () => { ran++; return Task.CompletedTask; });
            using (DebugHelper.Step("one")) { }
            Assert.Equal("hello,measure sync,async async,step one", DebugHelper.GetLog());
            DebugHelper.ClearLog();
            Assert.Empty(service.Entries);
        }
        finally
        {
            // DebugService is static, so it is reset even when an assertion fails.
            DebugHelper.DebugService = null;
        }
        // Each of the four measured actions ran once: two with no service and two with the
        // recording service.
        Assert.Equal(4, ran);
        var events = 0;
        DebugHelper.OnLog += (s, e) => events++;
        DebugHelper.LogChange(this, EventArgs.Empty);
        Assert.Equal(1, events);
        // A customer with a 1000-character name must measure larger than an empty one.
        Assert.True(DebugHelper.SizeOfObject(new Customer { Name = new string('x', 1000) }, typeof(Customer)) > DebugHelper.SizeOfObject(new Customer(), typeof(Customer)));
        Assert.Equal(40, DebugHelper.SizeOfObject(Tuple.Create(new[] { DateTimeOffset.Now }, KeyValuePair.Create(1, 2))));
    }

    [Fact]
    public void Caches_report_their_counts_and_sizes()
    {
        var cache = new MemoryCacheWrapper(Options.Create(new MemoryCacheOptions()));
        cache.Set("a", "some text");
        var evicted = new ManualResetEventSlim();
        // The eviction callback is used later to wait until the replaced entry has really been
        // evicted.
        cache.Set("b", new Customer { Name = "Ann" }, new MemoryCacheEntryOptions().RegisterPostEvictionCallback((key, value, reason, state) => evicted.Set()));
        Assert.Equal(2, cache.GetCount());
        Assert.True(cache.GetSize() > 0);
        Assert.Equal(new[] { "Customer", "String" }, cache.GetEntryTypesWithSize().Select(it => it.Item1).OrderBy(it => it));
        Assert.Equal("some text", cache.Get<string>("a"));
        cache.Remove("a");
        Assert.Equal(1, cache.GetCount());
        Assert.Null(cache.Get<string>("a"));
        cache.Set("b", "replaced");
        // The old "b" is evicted on a separate thread, so the test waits up to five seconds for
        // the callback. "a" was removed and "b" was replaced, so the count stays at 1.
        Assert.True(evicted.Wait(5000));
        Assert.Equal(1, cache.GetCount());

        using var host = new Host();
        new SystemConfig().Save();
        new SqlServerConfig().Save();
        // The host cleared the cache, so the two saved configs are its only entries. Their keys
        // end with ":" and the type name.
        Assert.Equal(2, PersistableCache.GetCount());
        Assert.True(PersistableCache.GetSize() > 0);
        Assert.Contains(PersistableCache.GetEntryTypesWithSize(), it => it.Item1.EndsWith(":SqlServerConfig"));
    }

    [Fact]
    public void Generated_ids_and_user_keys_are_unique()
    {
        var generator = new UUIDGenerator();
        var ids = Enumerable.Range(0, 200).Select(it => generator.GetBase32UniqueId(16)).ToList();
        Assert.All(ids, it => Assert.Matches("^[2-9A-HJ-NP-Z]{16}$", it));
        Assert.Equal(ids.Count, ids.Distinct().Count());
        var basis = Enumerable.Range(0x10, 16).Select(it => (byte)it).ToArray();
        // A fixed byte input always gives the same id.
        Assert.Equal("2M4AAK27SQ4NC3Q8JT52HKW9AW", generator.GetBase32UniqueId(basis, 26));

        var taken = new HashSet<string> { "hello-world", "hello-world-1" };
        // The text is lower-cased, runs of spaces and punctuation become one hyphen, and the ends
        // are trimmed, giving "hello-world". Since "hello-world" and "hello-world-1" are taken,
        // the next free suffix, 2, is used. With a null check, the base key is returned.
        Assert.Equal("hello-world-2", UserKeyGenerator.CheckUserKey(" Hello -- World! ", taken.Contains));
        Assert.Equal("hello-world", UserKeyGenerator.CheckUserKey("Hello World", null));
        new UserKeyGenerator().Generate(new Elvavex.Core.Tests.Article { Title = "One" }, null);
        var note = new Article { Heading = "Two Notes" };
        // The key comes from the property named by the UserKey attribute, here Heading.
        new UserKeyGenerator().Generate(note, null);
        Assert.Equal("two-notes", note.UserKey);
    }

    [Fact]
    public void Ef_core_helpers_order_by_the_given_direction()
    {
        var query = new[] { 2, 3, 1 }.AsQueryable();
        // The extension takes the direction as a value in place of separate ascending and
        // descending methods.
        Assert.Equal(new[] { 1, 2, 3 }, query.OrderBy(it => it, ListSortDirection.Ascending));
        Assert.Equal(new[] { 3, 2, 1 }, query.OrderBy(it => it, ListSortDirection.Descending));
        var pairs = new[] { (1, "b"), (1, "a"), (0, "c") }.AsQueryable();
        // Item1 ascending puts (0, "c") first. Item2 descending then orders the two pairs with
        // Item1 = 1 as "b", then "a".
        Assert.Equal(new[] { "c", "b", "a" }, pairs.OrderBy(it => it.Item1, ListSortDirection.Ascending).ThenBy(it => it.Item2, ListSortDirection.Descending).Select(it => it.Item2));
    }

    [Fact]
    public void Smtp_settings_make_a_client()
    {
        using var client = new Smtp { Host = "localhost", Port = 2525, EnableSsl = true, UserName = "user", Password = "pass" }.ToSmtpClient();
        Assert.Equal(("localhost", 2525, true), (client.Host, client.Port, client.EnableSsl));
        Assert.Equal("user", ((System.Net.NetworkCredential)client.Credentials).UserName);
        // Credentials are set only when a user name is given.
        Assert.Null(new Smtp { Host = "localhost" }.ToSmtpClient().Credentials);
    }
}
