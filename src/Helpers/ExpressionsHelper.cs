/*
 * Builds expression trees: a property-access lambda from a PropertyInfo, and one predicate made
 * from two with a boolean operator, using a visitor that swaps the second predicate's parameter
 * for the first's.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace Elvavex.Helpers;

public static class ExpressionsHelper
{
    /// <summary>
    /// Each parameter in the from list becomes the one at the same index in the to list; pairing
    /// stops at the shorter list, and a duplicate in the from list makes Dictionary.Add throw.
    /// </summary>
    public class ExpressionParameterReplacer : ExpressionVisitor
    {
        public ExpressionParameterReplacer(IList<ParameterExpression> fromParameters, IList<ParameterExpression> toParameters)
        {
            ParameterReplacements = new Dictionary<ParameterExpression, ParameterExpression>();

            for (int i = 0; i != fromParameters.Count && i != toParameters.Count; i++)
                ParameterReplacements.Add(fromParameters[i], toParameters[i]);
        }

        private IDictionary<ParameterExpression, ParameterExpression> ParameterReplacements { get; set; }

        protected override Expression VisitParameter(ParameterExpression node)
        {
            if (ParameterReplacements.TryGetValue(node, out var replacement))
                node = replacement;

            return base.VisitParameter(node);
        }
    }

    /// <summary>
    /// Vrati expression ve ktere Body je v expressionu property.
    /// Napr: (T x) => object(x.Id)
    /// </summary>
    public static Expression<Func<T, object>> GetPropertyExpression<T>(this PropertyInfo propertyInfo)
    {
        var xParameter = Expression.Parameter(typeof(T));
        var xId = Expression.Property(xParameter, propertyInfo);
        // The conversion boxes value-typed properties so any property fits Func<T, object>.
        var convert = Expression.Convert(xId, typeof(object));
        return Expression.Lambda<Func<T, object>>(convert, new ParameterExpression[] { xParameter });
    }

    public static Expression<Func<T, bool>> AddBooleanExpression<T>(this Expression<Func<T, bool>> sourceExpression, Expression<Func<T, bool>> addExpression, ExpressionBooleanOperation operation)
    {
        var param = sourceExpression.Parameters[0];
        // Rebinding gives the result one parameter; for example x => x.A > 1 joined by And with y
        // => y.B becomes x => x.A > 1 && x.B.
        var newExpr = new ExpressionParameterReplacer(addExpression.Parameters, sourceExpression.Parameters).Visit(addExpression.Body);

        // And and Or short-circuit; Xor uses ExclusiveOr, which evaluates both sides; any other
        // value throws NotImplementedException.
        var body = operation switch
        {
            ExpressionBooleanOperation.And => Expression.AndAlso(sourceExpression.Body, newExpr),
            ExpressionBooleanOperation.Or => Expression.OrElse(sourceExpression.Body, newExpr),
            ExpressionBooleanOperation.Xor => Expression.ExclusiveOr(sourceExpression.Body, newExpr),
            _ => throw new NotImplementedException(),
        };
        var exprBool = Expression.Lambda<Func<T, bool>>(body, param);
        return exprBool;
    }

}
