/*
 * Turns a flat list of records that point to their parents by id into either a nested tree or a
 * flat list of descendants. Key and parent-id properties are read by reflection, using names taken
 * from expressions or found by GetTreeKey. Their values are compared as trimmed strings through
 * ObjToString, so an int 5, a long 5 and the string " 5" all match. The ToTree overloads go
 * through GetTreeRoot to BuildTree, which fills each record's child-list property in place and
 * returns the top-level records. The filtered overloads first cut the list down with
 * TreeAndFilterIds, and ToChildList goes through GetChildList to BuildChildList, which gathers
 * descendants without changing the records.
 */
using VelraTro.Common;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace System.Collections.Generic
{
    public static class IEnumerableExtentions
    {
        /// <summary>
        /// 过滤指定id下的子list
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="TKey"></typeparam>
        /// <param name="list"></param>
        /// <param name="primaryKeyValue">顶级id</param>
        /// <param name="isContainOneself">是否包含自己</param>
        /// <returns></returns>
        public static IEnumerable<T> ToChildList<T, TKey>(this IEnumerable<T> list, Expression<Func<T, TKey>> parentIdExpression, TKey primaryKeyValue, bool isContainOneself = true)
        {
            var type = typeof(T);
            // The primary key is the first property that carries [Key] or is named Id in any
            // casing; the ToTree overloads without a key expression use the same lookup.
            var idName = GetTreeKey(type);
            // A type with neither a [Key] property nor an Id property cannot be walked, because
            // descendants are found by matching each record's id against the parent ids.
            if (string.IsNullOrWhiteSpace(idName))
            {
                throw new Exception("对象：" + type.FullName + " 未定义主键属性");
            }

            return GetChildList(parentIdExpression, idName, list, primaryKeyValue, isContainOneself);
        }


        /// <summary>
        /// 过滤指定id下的子list
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="TKey"></typeparam>
        /// <param name="list"></param>
        /// <param name="primaryKeyValues">顶级id</param>
        /// <param name="isContainOneself">是否包含自己</param>
        /// <returns></returns>
        public static IEnumerable<T> ToChildList<T, TKey>(this IEnumerable<T> list, Expression<Func<T, TKey>> parentIdExpression, TKey[] primaryKeyValues, bool isContainOneself = true)
        {
            var type = typeof(T);
            var idName = GetTreeKey(type);
            if (string.IsNullOrWhiteSpace(idName))
            {
                throw new Exception("对象：" + type.FullName + " 未定义主键属性");
            }

            List<T> childList = new List<T>();
            // Results are concatenated per key, so a record under two of the given keys, or a key
            // inside another key's subtree, appears more than once; an empty array gives an empty
            // list.
            foreach (var pk in primaryKeyValues)
            {
                childList.AddRange(GetChildList(parentIdExpression, idName, list, pk, isContainOneself));
            }
            return childList;
        }

        /// <summary>
        /// 树形列表通用算法
        /// </summary> 
        /// <typeparam name="T"></typeparam>
        /// <param name="list"></param>
        /// <param name="childPropertyName">对象中的 IEnumerable<T> 列表属性名称</param>
        /// <param name="parentIdPropertyName">父级 Id 属性名称</param>
        /// <param name="rootValue">根节点指定id，可为空</param>
        /// <param name="primaryKeyPropertyName">主键名称</param>
        /// <returns></returns>
        public static IEnumerable<T> ToTree<T, TKey>(this IEnumerable<T> list, string childPropertyName, string parentIdPropertyName, TKey rootValue, string primaryKeyPropertyName)
        {
            // The property names are turned into selector expressions so the expression-based path
            // in GetTreeRoot can be reused; the parent id is selected as object, which adds a
            // conversion node that GetParentName unwraps.
            var childPropertyExpression = ExpressionBuilderHelper.CreateExpressionSelectField(typeof(T), childPropertyName, typeof(IEnumerable<T>)) as Expression<Func<T, IEnumerable<T>>>;
            var parentIdExpression = ExpressionBuilderHelper.CreateExpressionSelectFieldObject(typeof(T), parentIdPropertyName) as Expression<Func<T, object>>;

            // GetTreeRoot returns null when no group matches the root value, and callers then get
            // an empty list.
            return GetTreeRoot(childPropertyExpression, parentIdExpression, primaryKeyPropertyName, list, rootValue) ?? new List<T>();
        }

        /// <summary>
        /// 树形列表通用算法 (推荐使用)
        /// </summary> 
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="TKey"></typeparam>
        /// <param name="list"></param>
        /// <param name="childListExpression">导航属性 childListExpression, parentIdExpression 配合表达式，将返回该类型的字段属性</param>
        /// <param name="parentIdExpression"></param>
        /// <param name="rootValue">根节点指定id，可为空</param>
        /// <param name="primaryKeyExpression">主键字段选择表达式</param>
        /// <returns></returns>
        public static IEnumerable<T> ToTree<T, TKey>(this IEnumerable<T> list, Expression<Func<T, IEnumerable<T>>> childListExpression, Expression<Func<T, TKey>> parentIdExpression, TKey rootValue, Expression<Func<T, TKey>> primaryKeyExpression)
        {
            // The key name is the member the expression reads, for example Id from x => x.Id.
            var primaryKey = GetMemberName(primaryKeyExpression);
            return GetTreeRoot(childListExpression, parentIdExpression, primaryKey, list, rootValue) ?? new List<T>();
        }

        /// <summary>
        /// 树形列表通用算法 (推荐使用)
        /// </summary> 
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="TKey"></typeparam>
        /// <param name="list"></param>
        /// <param name="childListExpression">导航属性 childListExpression, parentIdExpression 配合表达式，将返回该类型的字段属性</param>
        /// <param name="parentIdExpression"></param>
        /// <param name="rootValue">根节点指定id，可为空</param>
        /// <returns></returns>
        public static IEnumerable<T> ToTree<T, TKey>(this IEnumerable<T> list, Expression<Func<T, IEnumerable<T>>> childListExpression, Expression<Func<T, TKey>> parentIdExpression, TKey rootValue)
        {
            var type = typeof(T);
            var primaryKey = GetTreeKey(type);
            if (string.IsNullOrWhiteSpace(primaryKey))
            {
                throw new Exception("对象：" + type.FullName + " 未定义主键属性");
            }

            return GetTreeRoot(childListExpression, parentIdExpression, primaryKey, list, rootValue) ?? new List<T>();
        }

        /// <summary>
        /// 树形列表，且过滤id
        /// </summary> 
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="TKey"></typeparam>
        /// <param name="list"></param>
        /// <param name="childListExpression">导航属性 childListExpression 返回类型为 IEnumerable</param>
        /// <param name="parentIdExpression"></param>
        /// <param name="rootValue">根节点指定id，可为空</param>
        /// <param name="childIds">子集ids</param>
        /// <returns></returns>
        public static IEnumerable<T> ToTree<T, TKey>(this IEnumerable<T> list, Expression<Func<T, IEnumerable<T>>> childListExpression, Expression<Func<T, TKey>> parentIdExpression, TKey rootValue, TKey[] childIds)
        {
            // TreeAndFilterIds reassigns list through ref, but that only replaces this method's
            // own parameter; the caller's collection is left as it was.
            return TreeAndFilterIds(childListExpression, parentIdExpression, rootValue, childIds, ref list) ?? new List<T>();
        }


        /// <summary>
        /// 树形列表，且过滤id
        /// </summary> 
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="TKey"></typeparam>
        /// <param name="list"></param>
        /// <param name="childListExpression">导航属性 childListExpression 返回类型为 IEnumerable</param>
        /// <param name="parentIdExpression"></param>
        /// <param name="rootValue">根节点指定id，可为空</param>
        /// <param name="childIds">子集ids</param>
        /// <param name="primaryKeyExpression">主键字段选择表达式</param>
        /// <returns></returns>
        public static IEnumerable<T> ToTree<T, TKey>(this IEnumerable<T> list, Expression<Func<T, IEnumerable<T>>> childListExpression, Expression<Func<T, TKey>> parentIdExpression, TKey rootValue, TKey[] childIds, Expression<Func<T, TKey>> primaryKeyExpression)
        {
            // Same as the overload above, except the key property is named by primaryKeyExpression
            // instead of being found by GetTreeKey.
            return TreeAndFilterIds(childListExpression, parentIdExpression, primaryKeyExpression, rootValue, childIds, ref list) ?? new List<T>();
        }

        #region Private
        private static IEnumerable<T> GetChildList<T, TKey>(Expression<Func<T, TKey>> parentIdExpression, string pkName, IEnumerable<T> list, TKey rootValue, bool isContainOneself)
        {
            // A selector on a boxed or converted parent id, such as x => (object)x.ParentId, has a
            // Convert node around the member access, and that node is stripped to reach the
            // property.
            Expression body = parentIdExpression.Body;
            if (body is UnaryExpression)
            {
                body = (body as UnaryExpression).Operand;
            }

            // The selector must be a plain property access, since only its name is kept and later
            // looked up with GetProperty.
            var pIdName = (body as MemberExpression).Member.Name;

            return BuildChildList(list, pkName, pIdName, rootValue, isContainOneself);
        }

        private static IEnumerable<T> BuildChildList<T, TKey>(IEnumerable<T> list, string idName, string pIdName, TKey rootValue, bool isContainOneself)
        {
            var type = typeof(T);
            var idProp = type.GetProperty(idName);
            var pIdProp = type.GetProperty(pIdName);

            // Maps each record to its own id string, so a record found among its parent's children
            // can then be used to look up its own children.
            var kvpList = list.ToDictionary(x => x, v => idProp.GetValue(v).ObjToString());

            // Groups records by parent id string; records with a null parent fall under the
            // empty-string key.
            var groupKv = list.GroupBy(x => pIdProp.GetValue(x).ObjToString()).ToDictionary(k => k.Key, v => v.ToList());

            Func<string, List<T>> fn = null;
            // Collects level by level within each branch: first all direct children of rootVal,
            // then the whole subtree of each child in turn. Example: with 1 (parent 0), 2 and 3
            // (parent 1) and 4 (parent 2), fn("1") adds 2 and 3, then fn("2") adds 4 and fn("3")
            // adds nothing, giving 2, 3, 4.
            fn = (rootVal) =>
            {
                var ls = new List<T>();

                if (groupKv.TryGetValue(rootVal, out var kvListValue))
                {
                    ls.AddRange(kvListValue);

                    foreach (var item in kvListValue)
                    {
                        ls.AddRange(fn(kvpList[item]));
                    }
                }

                return ls;
            };

            // The root itself is not in fn's result, because fn only adds records whose parent id
            // matches the value it is given.
            var childList = fn(rootValue.ObjToString());
            if (isContainOneself)
            {
                // The root record is found by matching its id to the root value and is put first,
                // so the example above becomes 1, 2, 3, 4; if no record has that id, only the
                // descendants are returned.
                var model = kvpList.FirstOrDefault(x => x.Value == rootValue.ObjToString()).Key;

                if (model != null)
                {
                    childList.Insert(0, model);
                }
            }

            return childList;
        }

        /// <summary>
        /// Links every parent to its children in place and returns the records of the group whose
        /// parent id equals the root value.
        /// </summary>
        private static IEnumerable<T> BuildTree<T, TKey>(IEnumerable<T> list, string idName, string pIdName, string childName, TKey rootValue)
        {
            var type = typeof(T);
            var idProp = type.GetProperty(idName);
            var pIdProp = type.GetProperty(pIdName);
            var propInfo = type.GetProperty(childName);

            // Record ids must be unique after string conversion, because the id dictionary is
            // built with ToDictionary, which throws on a duplicate key.
            BuildTreeGroup(list, idProp, pIdProp, out var kvList, out var group);

            // With a root value, the top level is the group whose parent id string equals it. With
            // a null root value, it is the first group whose parent id is empty, "0" or the empty
            // Guid string. A value-type key is never null, so an int root value of 0 looks for the
            // group keyed "0".
            var root = rootValue != null ?
                group.FirstOrDefault(x => x.Key == rootValue.ObjToString()) :
                group.FirstOrDefault(x => x.Key == null || x.Key == "" || x.Key == "0" || x.Key == Guid.Empty.ToString());

            // Without a matching top level nothing is linked and null is returned.
            if (root != null)
            {
                // Every group is attached, not only those under the root, so records outside the
                // chosen subtree also get their children set.
                foreach (var item in group)
                {
                    if (kvList.TryGetValue(item.Key, out var model))
                    {
                        // The child property receives a new List<T>, so its type must accept one;
                        // records with no children keep whatever their child property held before.
                        propInfo.SetValue(model, item.ToList());
                    }
                }
            }

            return root;
        }

        private static void BuildTreeGroup<T>(IEnumerable<T> list, PropertyInfo mainIdProp, PropertyInfo pIdProp, out Dictionary<string, T> kvList, out IEnumerable<IGrouping<string, T>> group)
        {
            kvList = list.ToDictionary(x => mainIdProp.GetValue(x).ObjToString());
            // GroupBy is deferred, so the grouping is computed again each time group is
            // enumerated; BuildTree enumerates it twice.
            group = list.GroupBy(x => pIdProp.GetValue(x).ObjToString());
        }

        /// <summary>
        /// 获取树
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="TKey"></typeparam>
        /// <param name="childListExpression"></param>
        /// <param name="parentIdExpression"></param>
        /// <param name="rootValue"></param>
        /// <param name="pk">主键</param>
        /// <param name="list"></param>
        /// <returns></returns>
        private static IEnumerable<T> GetTreeRoot<T, TKey>(Expression<Func<T, IEnumerable<T>>> childListExpression, Expression<Func<T, TKey>> parentIdExpression, string pk, IEnumerable<T> list, TKey rootValue)
        {
            // The child-list selector must be a direct property access such as x => x.Children,
            // because its body is read as a member expression without unwrapping.
            var childName = (childListExpression.Body as MemberExpression).Member.Name;
            var parentIdName = GetParentName(parentIdExpression);
            // The top-level group is copied into a list so callers get a plain List<T> rather than
            // the grouping.
            return BuildTree(list, pk, parentIdName, childName, rootValue)?.ToList();
        }

        /// <summary>
        /// 树形以及过滤ids
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="TKey"></typeparam>
        /// <param name="childListExpression"></param>
        /// <param name="parentIdExpression"></param>
        /// <param name="rootValue"></param>
        /// <param name="childIds"></param>
        /// <param name="list"></param>
        /// <returns></returns>
        private static IEnumerable<T> TreeAndFilterIds<T, TKey>(Expression<Func<T, IEnumerable<T>>> childListExpression, Expression<Func<T, TKey>> parentIdExpression, TKey rootValue, TKey[] childIds, ref IEnumerable<T> list)
        {
            var type = typeof(T);
            var primaryKey = GetTreeKey(type);
            if (string.IsNullOrWhiteSpace(primaryKey))
            {
                throw new Exception("对象：" + type.FullName + " 未定义主键属性");
            }

            var pkProperty = type.GetProperty(primaryKey);
            var newIds = new List<TKey>();
            var parentName = GetParentName(parentIdExpression);
            var parentProperty = type.GetProperty(parentName);
            // Each requested id adds itself and the chain of parent ids above it, so the filtered
            // list keeps every record needed to reach it from the top.
            foreach (var id in childIds)
            {
                newIds.AddRange(GetPrentIds(list, id, pkProperty, parentProperty));
            }

            // Only records whose id string appears among the collected ids are kept. Example: with
            // 1 (parent 0), 5 (parent 1), 9 (parent 5) and 7 (parent 1), childIds [9] collects 9,
            // 5, 1, 0. Record 7 is dropped, and a root value of 0 gives 1, with child 5, with
            // child 9.
            list = list.Where(z => newIds.Any(it => it.ObjToString() == pkProperty.GetValue(z).ObjToString())).ToList();
            return GetTreeRoot(childListExpression, parentIdExpression, primaryKey, list, rootValue);
        }


        /// <summary>
        /// 树形以及过滤ids
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="TKey"></typeparam>
        /// <param name="childListExpression"></param>
        /// <param name="parentIdExpression"></param>
        /// <param name="rootValue"></param>
        /// <param name="childIds"></param>
        /// <param name="primaryKeyExpresion"></param>
        /// <param name="list"></param>
        /// <returns></returns>
        private static IEnumerable<T> TreeAndFilterIds<T, TKey>(Expression<Func<T, IEnumerable<T>>> childListExpression, Expression<Func<T, TKey>> parentIdExpression, Expression<Func<T, TKey>> primaryKeyExpresion, TKey rootValue, TKey[] childIds, ref IEnumerable<T> list)
        {
            var type = typeof(T);
            // Unlike the overload above, the key name comes from the expression, so no [Key] or Id
            // property is needed.
            var primaryKey = GetMemberName(primaryKeyExpresion);
            var pkProperty = type.GetProperty(primaryKey);
            var newIds = new List<TKey>();
            var parentName = GetParentName(parentIdExpression);
            var parentProperty = type.GetProperty(parentName);
            foreach (var id in childIds)
            {
                newIds.AddRange(GetPrentIds(list, id, pkProperty, parentProperty));
            }

            list = list.Where(z => newIds.Any(it => it.ObjToString() == pkProperty.GetValue(z).ObjToString())).ToList();
            return GetTreeRoot(childListExpression, parentIdExpression, primaryKey, list, rootValue);
        }

        /// <summary>
        /// 获取表达式的成员名
        /// </summary>
        /// <param name="expression"></param>
        /// <returns></returns>
        private static string GetMemberName(Expression expression)
        {
            // Accepts either a whole lambda or its body; for a lambda, the body is examined.
            if (expression is LambdaExpression exp)
            {
                expression = exp.Body;
            }

            if (expression is UnaryExpression)
            {
                expression = ((UnaryExpression)expression).Operand;
            }

            // Returns null when the expression is not a member access, for example a method call.
            return (expression as MemberExpression)?.Member?.Name;
        }

        /// <summary>
        /// 获取父级成员名
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="TKey"></typeparam>
        /// <param name="parentIdExpression"></param>
        /// <returns></returns>
        private static string GetParentName<T, TKey>(Expression<Func<T, TKey>> parentIdExpression)
        {
            Expression body = parentIdExpression.Body;
            if (body is UnaryExpression)
            {
                body = (body as UnaryExpression).Operand;
            }
            // Throws NullReferenceException when the body is still not a member access after one
            // conversion is removed.
            return (body as MemberExpression).Member.Name;
        }

        /// <summary>
        /// 将表达式转成成员表达式
        /// </summary>
        /// <param name="parentIdExpression"></param>
        /// <returns></returns>
        private static MemberExpression ToMemberExpression(Expression parentIdExpression)
        {
            if (parentIdExpression is UnaryExpression)
            {
                // Only one conversion layer is removed; anything other than a member access gives
                // null.
                return (parentIdExpression as UnaryExpression).Operand as MemberExpression;
            }
            return parentIdExpression as MemberExpression;
        }

        /// <summary>
        /// 遍历获取所有父级ids
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="TKey"></typeparam>
        /// <param name="list"></param>
        /// <param name="id">指定父级id</param>
        /// <param name="pkProperty">id属性字段</param>
        /// <param name="parentProperty">parentId属性字段</param>
        /// <returns></returns>
        private static IEnumerable<TKey> GetPrentIds<T, TKey>(IEnumerable<T> list, TKey id, PropertyInfo pkProperty, PropertyInfo parentProperty)
        {
            TKey currentId = id;
            var pIds = new List<TKey>(1) { id }; // 初始的 ID
            // Walks upward while a record with the current id exists. The last value added is the
            // parent id of the topmost record found, such as 0, even though no record has it. From
            // id 9 with 9 (parent 5), 5 (parent 1) and 1 (parent 0), the result is 9, 5, 1, 0; an
            // id with no record gives just that id.
            while (list.Any(it => pkProperty.GetValue(it).ObjToString() == currentId.ObjToString()))
            {
                var item = list.First(it => pkProperty.GetValue(it).ObjToString() == currentId.ObjToString());
                var pid = parentProperty.GetValue(item);
                // Converts the stored parent value to TKey, so an int column can be read as a long
                // key, for example. A null parent value gives TKey's default, null for a nullable key.
                currentId = pid == null ? default : pid is TKey ? (TKey)pid : (TKey)Convert.ChangeType(pid, typeof(TKey));
                pIds.Add(currentId);
            }

            return pIds;
        }

        /// <summary>
        /// 获取主键
        /// </summary> 
        /// <returns></returns>
        private static string GetTreeKey<T>()
        {
            return GetTreeKey(typeof(T));
        }

        /// <summary>
        /// 获取主键
        /// </summary> 
        /// <returns></returns>
        private static string GetTreeKey(Type type)
        {
            // Properties are checked in the order GetPropertiesCache returns them. The first one
            // that has [Key] (inherited attributes included) or is named Id, ignoring case, wins.
            var primaryKeyProp = type.GetPropertiesCache().FirstOrDefault(it => it.IsDefined(typeof(KeyAttribute), true) || string.Equals(it.Name, "Id", StringComparison.OrdinalIgnoreCase));
            return primaryKeyProp?.Name;
        }

        /// <summary>
        /// 将对象转成字符串
        /// </summary>
        /// <param name="thisValue"></param>
        /// <returns></returns>
        private static string ObjToString(this object thisValue)
        {
            // Null becomes the empty string and other values are trimmed, so every key comparison
            // in this class is on trimmed text.
            if (thisValue != null) return thisValue.ToString().Trim(); return "";
        }
        #endregion
    }
}
