/*
 * Turns each element of a sequence into an ExpandoObject that holds only the requested public
 * instance properties, so callers can return shaped data. The property list is resolved once from
 * TSource before the loop. When fields is blank it is every public instance property; otherwise it
 * is one property per comma-separated name. Those properties are then read from every element in
 * turn, and the result is a fully built list, so the source is enumerated once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Dynamic;

namespace WebApplication.Extensions
{
    public static class EnumerableExtensions
    {
        public static IEnumerable<ExpandoObject> ToDynamicEnumerable<TSource>(this IEnumerable<TSource> source, string fields = null)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            var expandoObjectList = new List<ExpandoObject>();

            var propertyInfoList = new List<PropertyInfo>();

            if (string.IsNullOrWhiteSpace(fields))  // 判断是否为null或空串,null、""、"  "都会返回true
            {
                var propertyInfos = typeof(TSource).GetProperties(BindingFlags.Instance | BindingFlags.Public);
                propertyInfoList.AddRange(propertyInfos);
            }
            else
            {
                var fieldsAfterSplit = fields.Split(',');
                foreach (var fieldStr in fieldsAfterSplit.ToList())
                {
                    var fieldTrim = fieldStr.Trim(); // 去除前后空字符

                    // The lookup ignores case, but the key stored later is the property's declared
                    // Name, so asking for "id" on a property Id yields the key Id.
                    var propertyInfo = typeof(TSource).GetProperty(fieldTrim,
                        BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);

                    // An unknown name aborts the whole call before any element is read, so the
                    // caller gets no partial result.
                    if (propertyInfo == null)
                    {
                        throw new Exception($"Property {fieldTrim} wasn't found on {typeof(TSource)}");
                    }
                    propertyInfoList.Add(propertyInfo);// filedAfterSplit作为一个字段
                }
            }
            foreach (TSource sourceObject in source)  // 遍历值
            {
                // 创建一个来自原本type的数据塑形后的对象，然后将其字段保存到List<ExpandoObject>
                var dataShapedObject = new ExpandoObject();

                foreach (var propertyInfo in propertyInfoList)
                {
                    // 将值保存到dataShapedObject
                    var propertyValue = propertyInfo.GetValue(sourceObject);
                    // TryAdd keeps the first value for a name, so a field listed twice, such as
                    // "id,Id", produces a single key.
                    dataShapedObject.TryAdd(propertyInfo.Name, propertyValue);
                }
                expandoObjectList.Add(dataShapedObject); // 将每个对象弄进去，然后添加到expandoObjectList
            }

            return expandoObjectList;
        }
    }
}
