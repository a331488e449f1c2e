/*
 * Single-object counterpart of ToDynamicEnumerable: copies the requested public instance
 * properties of one value into a new ExpandoObject. Property selection works the same way: a blank
 * fields value means all public instance properties. Otherwise fields holds comma-separated,
 * trimmed, case-insensitive names, each of which must exist or the call throws before anything is
 * copied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Dynamic;

namespace WebApplication.Extensions
{
    public static class ObjectExtensions
    {
        public static ExpandoObject ToDynamic<TSource>(this TSource source, string fields = null)
        {
            // This check can only fire when TSource is a reference or nullable type, because a
            // plain struct value is never null.
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            var propertyInfoList = new List<PropertyInfo>();
            if (string.IsNullOrWhiteSpace(fields))
            {
                // 获得所有public propertyInfo加入到 集合
                var propertyInfos = typeof(TSource).GetProperties(BindingFlags.Instance | BindingFlags.Public);
                propertyInfoList.AddRange(propertyInfos);
            }
            else
            {
                var fieldsAfterSplit = fields.Split(',');
                foreach (var fieldStr in fieldsAfterSplit.ToList())
                {
                    var fieldTrim = fieldStr.Trim(); // 去除前后空字符

                    var propertyInfo = typeof(TSource).GetProperty(fieldTrim,
                        BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);

                    if (propertyInfo == null)
                    {
                        throw new Exception($"Property {fieldTrim} wasn't found on {typeof(TSource)}");
                    }
                    // 将propertyInfo加入到集合
                    propertyInfoList.Add(propertyInfo);
                }
            }

            var dataShapedObject = new ExpandoObject();    // 创建一个新对象

            foreach (var propertyInfo in propertyInfoList)
            {
                // 把数据从源对象搬到塑形后对象中，尝试向ExpandoObject对象加入属性：加入它的属性名、值
                var propertyValue = propertyInfo.GetValue(source);  // propertyInfo是source的属性
                // Duplicate names in fields are dropped here because TryAdd keeps the first entry,
                // and keys use the property's declared casing.
                dataShapedObject.TryAdd(propertyInfo.Name, propertyValue);    // source的值不会被改变
            }

            return dataShapedObject;
        }
    }
}
