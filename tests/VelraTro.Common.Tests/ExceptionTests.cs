/*
 * Checks helpers that find, from an exception's stack trace, the class that threw it and the
 * classes of all its frames, and what they return for an exception that was never thrown.
 */
using System.Runtime.CompilerServices;

namespace VelraTro.Common.Tests;

public class ExceptionTests
{
    static class Boom
    {
        /// <summary>
        /// NoInlining keeps Throw in a frame of its own, so Boom is the top class of the trace.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Throw() => throw new InvalidOperationException();
    }

    static Exception Caught()
    {
        try { Boom.Throw(); } catch (Exception e) { return e; }
        return null;
    }

    [Fact]
    public void NamesThrowingClass()
    {
        var e = Caught();
        Assert.Equal(typeof(Boom).FullName, e.GetPrimaryClassName());
        Assert.Equal(typeof(Boom), e.GetPrimaryClassType());
    }

    [Fact]
    public void UnthrownAndFrames()
    {
        var e = new Exception();
        Assert.Equal("Unknown", e.GetPrimaryClassName());
        Assert.Null(e.GetPrimaryClassType());
        Assert.Empty(e.GetAllStackTraceClasses());
        // Classes come innermost first: Boom, then the test class whose Caught method caught the
        // exception.
        Assert.Equal(new[] { typeof(Boom).FullName, typeof(ExceptionTests).FullName }, Caught().GetAllStackTraceClasses());
    }
}
