/*
 * Exercises reflection helpers on Type. They choose a type's main interface, classify types as
 * numeric, simple, nullable, boolean, date or value tuple, cache property lists, and look up
 * properties by Column attribute names. Further tests find concrete subtypes, evict a cached entry
 * tied to files when one file changes, and make LazyConcurrentDictionary run its factory once per
 * key under concurrent calls.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Reflection;
using VelraTro.Common.Office;
using VelraTro.Model;

namespace VelraTro.Common.Tests;

public class TypeTests
{
    public interface IA { }
    public interface IService { }
    public interface ITaskService { }
    public class TaskService : ITaskService, IService, IA { }
    public class OrderService : IService, IA { }
    public class Plain : IA, IDependency { }
    public class Only : IDependency { }
    /// <summary>
    /// Column with only TypeName leaves Price's column name alone, while Column("user_name")
    /// renames Name; Id has no attribute.
    /// </summary>
    public class Row { [Column(TypeName = "decimal(18,2)")] public decimal Price { get; set; } [Column("user_name")] public string Name { get; set; } public int Id { get; set; } }

    [Fact]
    public void FindsInterface()
    {
        // TaskService's same-named interface is chosen over IService and IA. IDependency is passed
        // over when Plain also has IA, and is chosen for Only, which has no other interface.
        Assert.Equal(typeof(ITaskService), typeof(TaskService).GetInterface());
        Assert.Equal(typeof(IService), typeof(OrderService).GetInterface());
        Assert.Equal(typeof(IA), typeof(Plain).GetInterface());
        Assert.Equal(typeof(IDependency), typeof(Only).GetInterface());
        Assert.Null(typeof(object).GetInterface());
    }

    [Fact]
    public void Checks()
    {
        // Nullable numbers count as numeric; char and bool do not.
        Assert.All(new[] { typeof(int?), typeof(decimal), typeof(byte) }, t => Assert.True(t.IsNumericType()));
        Assert.All(new[] { typeof(char), typeof(bool), typeof(string) }, t => Assert.False(t.IsNumericType()));
        Assert.True(5.5.IsNumericType() && !'5'.IsNumericType());
        // Simple types include nullable enums, string, byte[], Guid and DateTimeOffset, but not
        // object, other arrays or classes.
        Assert.All(new[] { typeof(int?), typeof(DayOfWeek?), typeof(string), typeof(byte[]), typeof(Guid), typeof(DateTimeOffset) }, t => Assert.True(t.IsSimpleType()));
        Assert.All(new[] { typeof(object), typeof(int[]), typeof(Row) }, t => Assert.False(t.IsSimpleType()));
        // Only Nullable<T> counts; string does not, even though it can hold null.
        Assert.True(typeof(int?).IsNullable() && !typeof(int).IsNullable() && !typeof(string).IsNullable());
        Assert.True(typeof(bool?).IsBooleanType() && !typeof(int).IsBooleanType());
        Assert.True(typeof(DateTime?).IsDateTimeType() && !typeof(DateTimeOffset).IsDateTimeType());
        // Only System.ValueTuple types count, not Tuple or KeyValuePair.
        Assert.True(typeof((int, string)).IsValueTuple() && !typeof(Tuple<int, string>).IsValueTuple() && !typeof(KeyValuePair<int, int>).IsValueTuple());
        Assert.True(typeof(byte[]).IsBaseType() && typeof(string).IsBaseType() && typeof(DayOfWeek).IsBaseType() && !typeof(int[]).IsBaseType() && !typeof(object).IsBaseType());
        Assert.Equal(TypeCode.Decimal, typeof(decimal).GetTypeCode());
        // Only closed interfaces match: the open IList<> gives false, and so does a null type.
        Assert.True(typeof(List<int>).Implemented<IList<int>>() && !typeof(List<int>).Implemented(typeof(IList<>)) && !((Type)null).Implemented<IA>());
    }

    [Fact]
    public void PropertiesAndColumns()
    {
        // The same instance on both calls shows the result is cached per type.
        Assert.Same(typeof(Row).GetPropertiesCache(), typeof(Row).GetPropertiesCache());
        Assert.Same(typeof(Row).GetPropertyDescriptorCollectionCache(), typeof(Row).GetPropertyDescriptorCollectionCache());
        Assert.Equal(3, typeof(Row).GetPropertyDescriptorCollectionCache().Count);
        // Column names match regardless of case, while the property name Id matches only with its
        // exact casing.
        Assert.Equal("Name", typeof(Row).GetPropertyByColumnName("USER_NAME").Name);
        Assert.Equal("Id", typeof(Row).GetPropertyByColumnName("Id").Name);
        Assert.Null(typeof(Row).GetPropertyByColumnName("id"));
    }

    [Fact]
    public void ChildrenTypes()
    {
        // Returns concrete types assignable to the given type, all from the assembly holding
        // ImageUrlAttribute.
        var types = typeof(Attribute).GetChildrenTypes();
        Assert.Contains(typeof(ImageUrlAttribute), types);
        Assert.All(types, t => Assert.True(typeof(Attribute).IsAssignableFrom(t) && !t.IsAbstract && t.Assembly == typeof(ImageUrlAttribute).Assembly));
        // The generic form returns the same cached collection.
        Assert.Same(types, TypeExtentions.GetChildrenTypes<Attribute>());
        // A concrete type with no subtypes yields just itself.
        Assert.Equal(new[] { typeof(ImageUrlAttribute) }, typeof(ImageUrlAttribute).GetChildrenTypes());
    }

    [Fact]
    public async Task CachedValueTiedToFilesLeavesWhenOneChanges()
    {
        // The cache behind GetProperties, whose entries can also be tied to files.
        var cache = typeof(TypeExtentions).Assembly.GetType("VelraTro.Common.CacheHelper")!;
        // Each file gets its own temporary subdirectory.
        var files = new[] { "a.json", "b.json" }.Select(n => Path.Combine(Directory.CreateTempSubdirectory().FullName, n)).ToArray();
        foreach (var f in files) File.WriteAllText(f, "{}");
        // Store(key, value, files) ties the entry to both files.
        cache.GetMethod("Store", BindingFlags.NonPublic | BindingFlags.Static, [typeof(string), typeof(object), typeof(string[])])!.Invoke(null, ["files", "v", files]);
        var retrieve = cache.GetMethod("Retrieve", BindingFlags.NonPublic | BindingFlags.Static)!.MakeGenericMethod(typeof(string));
        Assert.Equal("v", retrieve.Invoke(null, ["files"]));
        // Changing only the second file is enough to remove the entry.
        File.WriteAllText(files[1], "{ }");
        // Removal is not immediate, so the loop polls up to 50 times at 100 ms, about five
        // seconds.
        for (int i = 0; i < 50 && retrieve.Invoke(null, ["files"]) != null; i++) await Task.Delay(100);
        Assert.Null(retrieve.Invoke(null, ["files"]));
    }

    [Fact]
    public void FactoryRunsOncePerKey()
    {
        var d = new LazyConcurrentDictionary<int, int>();
        int runs = 0;
        // 16 parallel calls share keys 0 and 1, and the factory sleeps so calls overlap. Every
        // call must see k + 10, and runs must end at exactly 2.
        Parallel.For(0, 16, i => Assert.Equal(i % 2 + 10, d.GetOrAdd(i % 2, k => { Interlocked.Increment(ref runs); Thread.Sleep(100); return k + 10; })));
        Assert.Equal(2, runs);
    }
}
