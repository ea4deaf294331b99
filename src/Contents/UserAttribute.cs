/*
 * Derives readable, unique UserKey values for content entities. UserKeyAttribute on a class names
 * the property whose text seeds the key. Generate reads that property through a compiled getter,
 * and CheckUserKey normalizes the text and adds a numeric suffix until the caller's lookup reports
 * the key free.
 */
using Elvavex.Helpers;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Elvavex.Contents
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class UserKeyAttribute : Attribute
    {
        public UserKeyAttribute(string sourcePropertyName)
        {
            SourcePropertyName = sourcePropertyName;
        }

        public string SourcePropertyName { get; set; }
    }

    /// <summary>
    /// Pomocná třída pro generovaní UserKey hodnot.
    /// </summary>
    public class UserKeyGenerator
    {
        private static Dictionary<string, object> getExpressions = new Dictionary<string, object>();

        /// <summary>
        /// Fills UserKey from the property named by the type's UserKeyAttribute; the compiled
        /// getter is cached per full type name. Empty source leaves UserKey unchanged.
        /// </summary>
        public void Generate<T>(T entity, Func<string, bool> findByUserKey)
            where T : ContentBase
        {
            string typeName = typeof(T).FullName;
            // The cache is keyed by the generic argument T, not the entity's runtime type, so the
            // attribute is read from T.
            var expr = getExpressions.GetValue<Func<T, string>>(typeName);
            if (expr == null)
            {
                UserKeyAttribute attribute = typeof(T).GetAttribute<UserKeyAttribute>();
                ParameterExpression parameter = Expression.Parameter(typeof(T));
                // The named property must exist and be of type string, or building or casting the
                // getter throws.
                MemberExpression membExpr = Expression.Property(parameter, attribute.SourcePropertyName);
                LambdaExpression lambdaExpr = Expression.Lambda(membExpr, parameter);
                expr = (Func<T, string>)lambdaExpr.Compile();
                getExpressions.SetValue(typeName, expr);
            }
            string source = expr(entity);
            if (!string.IsNullOrEmpty(source))
            {
                string userKey = CheckUserKey(source, findByUserKey);
                entity.UserKey = userKey;
            }
        }

        public static string CheckUserKey(string source, Func<string, bool> findByUserKey)
        {
            string userKey = source.Trim().FormatAsClassname("-").ToLower();
            // A single Replace pass can leave pairs, so it loops: "a---b" becomes "a--b" and then
            // "a-b".
            while (userKey.Contains("--"))
                userKey = userKey.Replace("--", "-");
            string userKeyItem = userKey;
            int c = 0;
            // A null lookup skips the check. Otherwise taken keys go "news", "news-1", "news-2"
            // and on until one is free.
            while (findByUserKey?.Invoke(userKeyItem) ?? false)
            {
                c++;
                userKeyItem = $"{userKey}-{c}";
            }
            return userKeyItem;
        }
    }
}
