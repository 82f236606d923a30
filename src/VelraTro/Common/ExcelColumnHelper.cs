using System;
using System.Collections.Concurrent;
using System.Text;

namespace VelraTro.Common
{
    /// <summary>
    /// Excel 列名转换工具类
    /// 用于处理 0-based 列索引与 Excel 列名 (A, B, ..., AA, ...) 的转换。
    /// </summary>
    public static class ExcelColumnHelper
    {
        private const int Base = 26; // A-Z 共26个字母
        private const char FirstChar = 'A';

        /// <summary>
        /// 缓存字典：列索引 -> 列名
        /// </summary>
        private static readonly ConcurrentDictionary<int, string> _columnNameCache = new ConcurrentDictionary<int, string>();

        /// <summary>
        /// 从 0 开始的列索引转换为 Excel 列名
        /// 示例: 0->A, 25->Z, 26->AA, 701->ZZ
        /// </summary>
        public static string GetColumnNameFromZeroBased(int columnIndex)
        {
            // Negative indexes give "" and are never cached.
            if (columnIndex < 0) return string.Empty; // 提前返回，避免不必要的检查

            return _columnNameCache.GetOrAdd(columnIndex, index =>
            {
                // For indexes below 26, the single letter needs no loop.
                if (index < Base) // 如果列索引小于 26，直接返回字母
                {
                    return ((char)(FirstChar + index)).ToString();
                }
                else
                {
                    // Bijective base 26, where there is no zero digit. For example, 27 gives B (27
                    // % 26 = 1), then 27/26-1 = 0 gives A, so the result is "AB". 701 gives "ZZ".
                    StringBuilder columnName = new StringBuilder();

                    // 从最低位到最高位构建列名
                    while (index >= 0)
                    {
                        // 取出当前的最低位字母并将其加到 StringBuilder 的开头
                        columnName.Insert(0, (char)(FirstChar + (index % Base)));

                        // 更新 index，将进位计算到下一个高位
                        index = (index / Base) - 1;
                    }

                    return columnName.ToString();
                }
            });
        }

        /// <summary>
        /// 从 1 开始的列索引转换为 Excel 列名（委托给 0-based 版本）
        /// </summary>
        public static string GetColumnNameFromOneBased(int columnIndex)
        {
            if (columnIndex <= 0) return string.Empty;
            return GetColumnNameFromZeroBased(columnIndex - 1);
        }

        /// <summary>
        /// 将 Excel 列名转换为从 0 开始的列索引
        /// 示例: "A"->0, "Z"->25, "AA"->26, "ZZ"->701
        /// </summary>
        /// <param name="columnName">要转换的列名</param>
        /// <returns>从 0 开始的列索引，如果输入无效则返回 -1</returns>
        public static int GetZeroBasedIndexFromName(string columnName)
        {
            // Only uppercase A–Z are accepted, so "a" returns -1.
            if (string.IsNullOrEmpty(columnName)) return -1;

            int result = 0;
            // 使用 ReadOnlySpan<char> 遍历字符串，避免拷贝
            ReadOnlySpan<char> span = columnName;

            for (int i = 0; i < span.Length; i++)
            {
                char c = span[i];
                if (c < 'A' || c > 'Z') return -1; // 无效字符直接返回

                // 标准算法: result = result * 26 + (char - 'A' + 1)
                result = result * Base + (c - FirstChar + 1);
            }

            // For example, "AB" gives 1*26+2 = 28, and 28-1 = 27.
            return result - 1; // 转换为从 0 开始的索引
        }

        /// <summary>
        /// 将 Excel 列名转换为从 1 开始的列索引
        /// 示例: "A"->1, "Z"->26, "AA"->27
        /// </summary>
        public static int GetOneBasedIndexFromName(string columnName)
        {
            // 直接复用 0-based 方法，性能更好且避免逻辑重复
            int zeroBased = GetZeroBasedIndexFromName(columnName);
            return zeroBased < 0 ? -1 : zeroBased + 1;
        }

        /// <summary>
        /// 清空缓存（可选，用于极端内存控制场景）
        /// </summary>
        public static void ClearCache() => _columnNameCache.Clear();
    }
}
