/*
 * Builds one-parameter lambdas that read a property named at run time.
 */
using System.Linq.Expressions;

namespace VelraTro.Common;

public static class ExpressionBuilderHelper
{
    /// <summary>
    /// x => x.Property, typed as Func&lt;type, resultType&gt;
    /// </summary>
    public static LambdaExpression CreateExpressionSelectField(Type type, string propertyName, Type resultType)
    {
        var parameter = Expression.Parameter(type, "x");
        // Expression.Property throws when the type lacks the property, and Lambda throws when the
        // property's type cannot be assigned to resultType.
        return Expression.Lambda(typeof(Func<,>).MakeGenericType(type, resultType), Expression.Property(parameter, propertyName), parameter);
    }

    /// <summary>
    /// x => (object)x.Property, typed as Func&lt;type, object&gt;
    /// </summary>
    public static LambdaExpression CreateExpressionSelectFieldObject(Type type, string propertyName)
    {
        var parameter = Expression.Parameter(type, "x");
        // The Convert boxes value-type properties so the body fits an object result.
        return Expression.Lambda(typeof(Func<,>).MakeGenericType(type, typeof(object)), Expression.Convert(Expression.Property(parameter, propertyName), typeof(object)), parameter);
    }
}
