/*
 * Turns a lambda predicate over a root entity into a SQL Server WHERE fragment plus an ordered
 * list of parameter values. Translate walks the expression body recursively and sends binary,
 * method-call, member, constant and NOT nodes to separate handlers. Members rooted at the lambda
 * parameter become bracketed columns: "[P0]" for root scalars, or the alias that JoinPathRegistry
 * gave a joined path, which must be registered before translation. Every other value is evaluated
 * and appended to the shared _parameters list as "@pN". The list is never reset, so predicates
 * translated by one instance get distinct parameter names.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Elvavo.RxControls.Data.Entity;

namespace Elvavo.RxEntityFramework.V2.Query.Translation
{
    internal sealed class SqlExpressionTranslator
    {
        private readonly Type _rootType;
        private readonly JoinPathRegistry _joinRegistry;
        private readonly List<object> _parameters = new List<object>();

        public SqlExpressionTranslator(Type rootType, JoinPathRegistry joinRegistry)
        {
            _rootType = rootType;
            _joinRegistry = joinRegistry;
        }

        public IReadOnlyList<object> Parameters
        {
            get { return _parameters; }
        }

        public string Translate(LambdaExpression predicate)
        {
            // Example: x => x.Name.Contains("a") && x.Age > 5 gives "(([P0].[Name] LIKE @p0) AND
            // ([P0].[Age] > @p1))" with parameters "%a%" and 5.
            return TranslateExpression(predicate.Body);
        }

        private string TranslateExpression(Expression expression)
        {
            // Conversion wrappers are removed first, so a cast around a nullable or widened column
            // is still recognised as that column.
            expression = ExpressionPathHelper.StripConvert(expression);

            if (expression is BinaryExpression)
            {
                return TranslateBinary((BinaryExpression)expression);
            }

            if (expression is MethodCallExpression)
            {
                return TranslateMethodCall((MethodCallExpression)expression);
            }

            if (expression is MemberExpression)
            {
                return TranslateMemberValue((MemberExpression)expression);
            }

            if (expression is ConstantExpression)
            {
                return CreateParameter(((ConstantExpression)expression).Value);
            }

            // Only logical NOT is handled here; any other unary node falls through to the
            // NotSupportedException.
            if (expression is UnaryExpression)
            {
                UnaryExpression unary = (UnaryExpression)expression;
                if (unary.NodeType == ExpressionType.Not)
                {
                    return "(NOT " + TranslateExpression(unary.Operand) + ")";
                }
            }

            throw new NotSupportedException(string.Format("Expression node '{0}' is not supported.", expression.NodeType));
        }

        private string TranslateBinary(BinaryExpression expression)
        {
            if (expression.NodeType == ExpressionType.AndAlso || expression.NodeType == ExpressionType.OrElse)
            {
                string op = expression.NodeType == ExpressionType.AndAlso ? "AND" : "OR";
                return "(" + TranslateExpression(expression.Left) + " " + op + " " + TranslateExpression(expression.Right) + ")";
            }

            // Each side is tried as a column first; a null result means the side is a value and is
            // turned into a parameter further down.
            string leftColumn = TryTranslateColumn(expression.Left);
            string rightColumn = TryTranslateColumn(expression.Right);

            bool leftNull = IsNullConstant(expression.Left);
            bool rightNull = IsNullConstant(expression.Right);
            // A null literal, or a captured variable that holds null, becomes IS NULL or IS NOT
            // NULL with no parameter, e.g. x.Name == null gives "[P0].[Name] IS NULL". Only == and
            // != get this treatment; other operators with null go through the general path.
            if (leftNull || rightNull)
            {
                string nullColumn = leftNull ? rightColumn : leftColumn;
                if (nullColumn == null)
                {
                    throw new NotSupportedException("Null comparison requires a member access.");
                }

                if (expression.NodeType == ExpressionType.Equal)
                {
                    return nullColumn + " IS NULL";
                }

                if (expression.NodeType == ExpressionType.NotEqual)
                {
                    return nullColumn + " IS NOT NULL";
                }
            }

            string left = leftColumn ?? TranslateExpression(expression.Left);
            string right = rightColumn ?? TranslateExpression(expression.Right);
            return "(" + left + " " + TranslateOperator(expression.NodeType) + " " + right + ")";
        }

        private string TranslateMethodCall(MethodCallExpression expression)
        {
            if (expression.Method.DeclaringType == typeof(DbFx) && expression.Method.Name == "SmallDate")
            {
                // Only a column argument is accepted, e.g. DbFx.SmallDate(x.Created) becomes
                // "CAST([P0].[Created] AS DATE)".
                string column = TryTranslateColumn(expression.Arguments[0]);
                if (column == null)
                {
                    throw new NotSupportedException("DbFx.SmallDate only supports member access.");
                }

                return "CAST(" + column + " AS DATE)";
            }

            // String Contains, StartsWith and EndsWith become LIKE with the escaped argument
            // wrapped in % wildcards on the matching side; the pattern is sent as a parameter, not
            // as SQL text.
            if (expression.Method.Name == "Contains" && expression.Object != null && expression.Object.Type == typeof(string))
            {
                string left = TryTranslateColumn(expression.Object);
                object value = GetValue(expression.Arguments[0]);
                return "(" + left + " LIKE " + CreateParameter("%" + EscapeLike(value) + "%") + ")";
            }

            if (expression.Method.Name == "StartsWith" && expression.Object != null && expression.Object.Type == typeof(string))
            {
                string left = TryTranslateColumn(expression.Object);
                object value = GetValue(expression.Arguments[0]);
                return "(" + left + " LIKE " + CreateParameter(EscapeLike(value) + "%") + ")";
            }

            if (expression.Method.Name == "EndsWith" && expression.Object != null && expression.Object.Type == typeof(string))
            {
                string left = TryTranslateColumn(expression.Object);
                object value = GetValue(expression.Arguments[0]);
                return "(" + left + " LIKE " + CreateParameter("%" + EscapeLike(value)) + ")";
            }

            throw new NotSupportedException(string.Format("Method '{0}' is not supported.", expression.Method.Name));
        }

        private string TranslateMemberValue(MemberExpression member)
        {
            if (IsRootedAtParameter(member))
            {
                // A bare boolean column used as a condition, e.g. x => x.Active, becomes
                // "([P0].[Active] = @p0)" with true as the parameter, so that NOT and AND/OR
                // receive a full comparison.
                if (member.Type == typeof(bool) || member.Type == typeof(bool?))
                {
                    return "(" + ResolveMemberColumn(member) + " = " + CreateParameter(true) + ")";
                }

                return ResolveMemberColumn(member);
            }

            // A member that is not rooted at the parameter, such as a captured local, is evaluated
            // now and sent as a parameter.
            return CreateParameter(GetValue(member));
        }

        private string TryTranslateColumn(Expression expression)
        {
            expression = ExpressionPathHelper.StripConvert(expression);
            MemberExpression member = expression as MemberExpression;
            if (member == null)
            {
                return null;
            }

            // A static member has no owning expression, so it cannot be a column.
            if (member.Expression == null)
            {
                return null;
            }

            if (IsRootedAtParameter(member))
            {
                return ResolveMemberColumn(member);
            }

            return null;
        }

        private string ResolveMemberColumn(MemberExpression member)
        {
            // The path is split into leading join navigation properties, which carry
            // EntityJoinAttribute, and the final scalar property that names the column.
            List<System.Reflection.PropertyInfo> properties = ExpressionPathHelper.GetPropertyPath(member);
            if (properties.Count == 0)
            {
                throw new InvalidOperationException("Member path could not be resolved.");
            }

            Type currentType = _rootType;
            List<System.Reflection.PropertyInfo> joinPath = new List<System.Reflection.PropertyInfo>();
            System.Reflection.PropertyInfo scalar = null;

            foreach (System.Reflection.PropertyInfo propertyRef in properties)
            {
                // The property is looked up again on the current type by name so that a member
                // declared on a base type resolves against the real entity; the expression's own
                // property is the fallback.
                System.Reflection.PropertyInfo property = currentType.GetProperty(propertyRef.Name) ?? propertyRef;
                List<EntityJoinAttribute> joinAttributes = EntityHelper.GetPropJoinInfo(property);

                if (joinAttributes != null && joinAttributes.Count > 0)
                {
                    joinPath.Add(property);
                    currentType = property.PropertyType;
                    continue;
                }

                scalar = property;
                currentType = property.PropertyType;
            }

            if (scalar == null)
            {
                throw new InvalidOperationException("Only scalar members can be translated into columns.");
            }

            // With no join segment the column belongs to the root table, which the renderer
            // aliases as [P0].
            if (joinPath.Count == 0)
            {
                return "[P0].[" + scalar.Name + "]";
            }

            // Example: x.Info.P.Name with Info and P as join properties looks up the registered
            // node for that path and yields its alias, such as "[P2].[Name]"; an unregistered path
            // throws.
            string joinKey = ExpressionPathHelper.JoinPath(joinPath);
            JoinPathNode joinNode = _joinRegistry.GetRequired(joinKey);
            return "[" + joinNode.Alias + "].[" + scalar.Name + "]";
        }

        private object GetValue(Expression expression)
        {
            expression = ExpressionPathHelper.StripConvert(expression);

            // Fast-path for simple constants
            if (expression is ConstantExpression)
            {
                return ((ConstantExpression)expression).Value;
            }

            // Evaluate sub-expressions (e.g. closure members) by compiling a lambda
            var lambda = Expression.Lambda<Func<object>>(
                Expression.Convert(expression, typeof(object)));
            // Anything other than a constant, such as a closure field, is compiled into a
            // parameterless lambda and run; this happens on every call, so each captured value
            // costs one compilation.
            return lambda.Compile()();
        }

        /// <summary>
        /// Text searched as it is: T-SQL LIKE wildcards ([, %, _) in brackets
        /// </summary>
        private static string EscapeLike(object value)
        {
            // "[" is replaced first so that the brackets added for % and _ are not escaped again;
            // "50%_off" becomes "50[%][_]off".
            return Convert.ToString(value).Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]");
        }

        private string CreateParameter(object value)
        {
            // Index is taken before the add, so names run @p0, @p1 and so on in the order the tree
            // is visited, left side before right.
            int index = _parameters.Count;
            _parameters.Add(value);
            return "@p" + index;
        }

        /// <summary>
        /// True when the member chain starts at the lambda parameter (a column), not at a captured value
        /// </summary>
        private static bool IsRootedAtParameter(Expression expression)
        {
            // Follows the member chain down to its start: a closure capture ends at a constant, a
            // static member ends at null, and only a ParameterExpression counts as rooted.
            while (ExpressionPathHelper.StripConvert(expression) is MemberExpression member)
            {
                expression = member.Expression;
            }

            return expression != null && ExpressionPathHelper.StripConvert(expression).NodeType == ExpressionType.Parameter;
        }

        private bool IsNullConstant(Expression expression)
        {
            expression = ExpressionPathHelper.StripConvert(expression);
            // Constants and non-column members are evaluated to test for null; column members are
            // never evaluated.
            return (expression is ConstantExpression || (expression is MemberExpression && !IsRootedAtParameter(expression))) && GetValue(expression) == null;
        }

        private static string TranslateOperator(ExpressionType type)
        {
            switch (type)
            {
                case ExpressionType.Equal:
                    return "=";
                case ExpressionType.NotEqual:
                    return "<>";
                case ExpressionType.GreaterThan:
                    return ">";
                case ExpressionType.GreaterThanOrEqual:
                    return ">=";
                case ExpressionType.LessThan:
                    return "<";
                case ExpressionType.LessThanOrEqual:
                    return "<=";
                default:
                    throw new NotSupportedException(string.Format("Binary operator '{0}' is not supported.", type));
            }
        }
    }
}
