/*
 * Pins the conversion extensions: valid text and objects convert, while bad, null or out-of-range
 * input gives the type's default or a supplied fallback, and among these cases only an unknown
 * enum name throws. It also covers setting a property by name and building a query string from an
 * object.
 */
using System.Data.SqlTypes;
using System.Text.Json.Serialization;

namespace VelraTro.Common.Tests;

public class ConversionTests
{
    [Fact]
    public void TextToInt() => Assert.Equal(42, " 42 ".ToInt());

    [Fact]
    public void GoodBadAndNull()
    {
        object nul = null;
        var now = DateTime.Now;
        var g = Guid.NewGuid();
        Assert.True("True".ToBoolean());
        Assert.True("yes".ToBoolean(true));
        Assert.False(nul.ToBoolean());
        Assert.Equal(5L, 5.ToLong());
        Assert.Equal(7L, "x".ToLong(7));
        Assert.Equal(2.5f, 2.5.ToString().ToFloat());
        Assert.Equal(0f, "x".ToFloat());
        Assert.Equal(2.5, 2.5f.ToString().ToDouble());
        Assert.Equal(1d, nul.ToDouble(1));
        Assert.Equal(1.25m, 1.25.ToString().ToDecimal());
        Assert.Equal(3m, "x".ToDecimal(3m));
        Assert.Equal(-3, nul.ToInt(-3));
        // 9999999999 is beyond int's range of about 2.1 billion, so the result is 0, not a wrapped
        // value; 1e20 below does the same.
        Assert.Equal(0, "9999999999".ToInt());
        Assert.Equal(5, 5.0m.ToInt());
        Assert.Equal(12L, 12.00m.ToLong());
        // An enum converts to its underlying value, Friday being 5.
        Assert.Equal(5, DayOfWeek.Friday.ToInt());
        Assert.Equal(0, 1e20.ToInt());
        var day = new DateTime(2024, 1, 31);
        Assert.Equal(day, day.ToString().ToDateTime());
        Assert.Equal(now, now.ToDateTime());
        // A failed parse gives SqlDateTime.MinValue, 1753-01-01, not DateTime.MinValue.
        Assert.Equal(SqlDateTime.MinValue.Value, "x".ToDateTime());
        Assert.Equal(now, nul.ToDateTime(now));
        Assert.Equal(g, g.ToString("N").ToGuid());
        Assert.Equal(g, g.ToString().ToGuid());
        Assert.Equal(g, g.ToGuid());
        // Thirty-two 'z' characters are not hex, so the parse fails to Guid.Empty.
        Assert.Equal(Guid.Empty, new string('z', 32).ToGuid());
        Assert.Equal(g, nul.ToGuid(g));
    }

    [Fact]
    public void ChangeTypeRules()
    {
        var v = new Version(1, 2);
        var g = Guid.NewGuid();
        // Empty text to a nullable type gives null, while whitespace to int gives 0.
        Assert.Null("".ChangeType(typeof(int?)));
        Assert.Null(((object)null).ChangeType(typeof(string)));
        Assert.Equal(5, "5".ChangeType(typeof(int?)));
        Assert.Equal(DayOfWeek.Friday, "Friday".ChangeType(typeof(DayOfWeek)));
        Assert.Equal(DayOfWeek.Friday, 5.ChangeType(typeof(DayOfWeek)));
        Assert.Equal(g, g.ToString().ChangeType(typeof(Guid)));
        Assert.Equal(v, "1.2".ChangeType(typeof(Version)));
        // A value already of the target type comes back as the same object.
        Assert.Same(v, v.ChangeType(typeof(Version)));
        Assert.Equal(12L, "12".ChangeType<long>());
        Assert.Equal(0, " ".ChangeType<int>());
        Assert.Throws<ArgumentException>(() => "Nope".ChangeType(typeof(DayOfWeek)));
    }

    public class Query
    {
        public int Page { get; set; } = 2;
        [JsonPropertyName("is_on")] public bool On { get; set; } = true;
        [JsonIgnore] public string Secret { get; set; } = "s";
        public string Blank { get; set; } = " ";
        public string Name { get; set; } = "a b&";
        public string Null { get; set; }
    }

    [Fact]
    public void SetValueAndUrlParam()
    {
        var q = new Query();
        q.SetValue("Name", "x");
        // An unknown property name is ignored without an exception.
        q.SetValue("Missing", 1);
        Assert.Equal("x", q.Name);
        // The JSON name is_on is used; Secret, the blank and the null are left out; and the value
        // is form-encoded, with space as + and & as %26.
        Assert.Equal("Page=2&is_on=true&Name=a+b%26", new Query().ToUrlParam());
        Assert.Equal("", ((Query)null).ToUrlParam());
    }
}
