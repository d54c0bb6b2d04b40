/*
 * Fluent builder that collects join paths and filter predicates for entity type T and turns them
 * into SQL text. Join resolves a lambda to a property chain and registers it in a
 * JoinPathRegistry, while Where and Between append predicate lambdas. ToSql translates each
 * predicate with a SqlExpressionTranslator that shares the registry, then hands the filter strings
 * to SqlServerQueryRenderer to build the statement. Joins therefore have to be registered before
 * ToSql is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Elvavo.RxControls.Data.Entity;
using Elvavo.RxEntityFramework.DbDac;
using Elvavo.RxEntityFramework.V2.Query.Translation;

namespace Elvavo.RxEntityFramework.V2.Query {

    public sealed class EntityQuerySession<T> where T : BaseEntity, new() {
        private readonly BaseDac _dac;
        private readonly JoinPathRegistry _joinRegistry;
        /// <summary>
        /// Kept in call order, and ToSql translates them in that same order.
        /// </summary>
        private readonly List<LambdaExpression> _predicates = new List<LambdaExpression>();

        public EntityQuerySession(BaseDac dac) {
            _dac = dac;
            _joinRegistry = new JoinPathRegistry(typeof(T));
        }

        public EntityQuerySession<T> Join<TProperty>(Expression<Func<T, TProperty>> path) {
            var properties = ExpressionPathHelper.GetPropertyPath(path);
            _joinRegistry.Register(properties);
            return this;
        }

        public EntityQuerySession<T> Where(Expression<Func<T, bool>> predicate) {
            _predicates.Add(predicate);
            return this;
        }

        public EntityQuerySession<T> Between<TValue>(Expression<Func<T, TValue>> property, TValue from, TValue to) {
            // Removing Convert nodes lets the comparison use the property's own type even when
            // TValue differs, e.g. for a boxed or nullable-converted body.
            var body = ExpressionPathHelper.StripConvert(property.Body);
            var left = Expression.GreaterThanOrEqual(body, Expression.Convert(Expression.Constant(from, typeof(TValue)), body.Type));
            var right = Expression.LessThanOrEqual(body, Expression.Convert(Expression.Constant(to, typeof(TValue)), body.Type));
            var combined = Expression.AndAlso(left, right);
            // Reuses the caller's parameter, so Between(x => x.Age, 18, 30) becomes x => x.Age >=
            // 18 && x.Age <= 30 over the same x.
            var lambda = Expression.Lambda<Func<T, bool>>(combined, property.Parameters);
            _predicates.Add(lambda);
            return this;
        }

        /// <summary>
        /// Builds a fresh translator and renderer on each call and leaves the session unchanged, so
        /// it can be called repeatedly.
        /// </summary>
        public string ToSql() {
            var translator = new SqlExpressionTranslator(typeof(T), _joinRegistry);
            var filters = new List<string>();
            foreach (var predicate in _predicates) {
                filters.Add(translator.Translate(predicate));
            }

            var renderer = new SqlServerQueryRenderer(typeof(T), _joinRegistry);
            var result = renderer.Render(filters);
            return result.Sql;
        }
    }

    internal static class ExpressionPathHelper {

        public static List<PropertyInfo> GetPropertyPath(LambdaExpression expression) {
            return GetPropertyPath(expression.Body);
        }

        public static List<PropertyInfo> GetPropertyPath(Expression expression) {
            var properties = new List<PropertyInfo>();
            var current = StripConvert(expression) as MemberExpression;
            // Walks from the outermost member inward; x.Customer.Address yields Address, then
            // Customer, and stops at the parameter x, which is not a MemberExpression.
            while (current != null) {
                var prop = current.Member as PropertyInfo;
                if (prop == null) {
                    throw new InvalidOperationException("Only property paths are supported.");
                }

                properties.Add(prop);
                current = StripConvert(current.Expression) as MemberExpression;
            }

            // Reversed so the list runs from the root: [Customer, Address].
            properties.Reverse();
            return properties;
        }

        public static Expression StripConvert(Expression expression) {
            // Unwraps nested Convert and ConvertChecked nodes; returns null for null input.
            while (expression != null && (expression.NodeType == ExpressionType.Convert || expression.NodeType == ExpressionType.ConvertChecked)) {
                expression = ((UnaryExpression)expression).Operand;
            }

            return expression;
        }

        public static string JoinPath(IEnumerable<PropertyInfo> properties) {
            // [Customer, Address] becomes "Customer.Address".
            return string.Join(".", properties.Select(x => x.Name).ToArray());
        }
    }
}
