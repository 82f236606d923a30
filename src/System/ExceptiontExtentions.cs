/*
 * Extracts the type names involved in an exception so callers can tell which class it came from.
 * The two "primary" methods first try the method that threw (TargetSite). They then fall back to
 * the innermost frame of a StackTrace built from the exception. GetAllStackTraceClasses walks
 * every frame of that trace lazily instead.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace System
{
    /// <summary>
    /// 异常扩展类
    /// </summary>
    public static class ExceptiontExtentions
    {
        /// <summary>
        /// 获取异常最可能出现的类名（优先顶层调用类）
        /// </summary>
        /// <param name="ex">异常对象</param>
        /// <returns>类名（如：MyService、MyController 等）</returns>
        public static string GetPrimaryClassName(this Exception ex)
        {
            if (ex == null)
            {
                return "Unknown";
            }

            // TargetSite can be null, for example when the exception was created but never thrown.
            // In that case the stack trace fallback is used.
            if (ex.TargetSite?.DeclaringType != null)
            {
                return ex.TargetSite.DeclaringType.FullName;
            }

            var trace = new StackTrace(ex, true);
            // Frame 0 of a StackTrace built from an exception is the frame nearest the throw
            // point, and it may be absent, hence the null-conditional chain.
            var frame = trace.GetFrame(0); // 最内层调用栈帧
            var method = frame?.GetMethod();
            return method?.DeclaringType?.FullName ?? "Unknown";
        }

        /// <summary>
        /// 获取异常最可能出现的类名（优先顶层调用类）
        /// </summary>
        /// <param name="ex">异常对象</param>
        /// <returns>类名（如：MyService、MyController 等）</returns>
        public static System.Type GetPrimaryClassType(this Exception ex)
        {
            if (ex == null)
            {
                return null;
            }

            if (ex.TargetSite?.DeclaringType != null)
            {
                return ex.TargetSite.DeclaringType;
            }

            var trace = new StackTrace(ex, true);
            var frame = trace.GetFrame(0); // 最内层调用栈帧
            var method = frame?.GetMethod();
            // This returns null when no frame or declaring type is available. It does not return a
            // placeholder type.
            return method?.DeclaringType;
        }

        /// <summary>
        /// 获取调用堆栈中的所有类（按调用顺序，从内到外）
        /// </summary>
        /// <param name="ex">异常对象</param>
        /// <returns>调用堆栈中的所有类（忽略空类名）</returns>
        public static IEnumerable<string> GetAllStackTraceClasses(this Exception ex)
        {
            if (ex == null)
            {
                yield break;
            }

            // This is an iterator, so the trace is captured only when enumeration begins and again
            // on each new enumeration.
            var stackTrace = new StackTrace(ex, true);

            for (int i = 0; i < stackTrace.FrameCount; i++)
            {
                var frame = stackTrace.GetFrame(i);
                var method = frame?.GetMethod();
                var typeName = method?.DeclaringType?.FullName;

                // Frames without a declaring type are skipped, and repeated names are not removed.
                // Several frames in one class yield that class name once per frame.
                if (!string.IsNullOrEmpty(typeName))
                {
                    yield return typeName;
                }
            }
        }
    }
}
