/*
 * Combines two predicate expression trees into one lambda joined by a logical AND. The second
 * predicate's parameter is rewritten to the first's, so the result declares a single parameter and
 * stays an expression tree rather than a compiled delegate.
 */
using System;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace MisaZa.Utils
{
    public static class ExpressionExtensions
    {
        public static Expression<Func<T, bool>> AndAlso<T>(
            this Expression<Func<T, bool>> expr1,
            Expression<Func<T, bool>> expr2)
        {
            var parameter = expr1.Parameters[0];

            // Without this substitution, the combined body would reference expr2's parameter,
            // which the new lambda does not declare.
            var visitor = new ReplaceParameterVisitor(expr2.Parameters[0], parameter);
            var combinedBody = visitor.Visit(expr2.Body);

            // AndAlso short-circuits, so the second condition is evaluated only when the first is
            // true.
            return Expression.Lambda<Func<T, bool>>(
                Expression.AndAlso(expr1.Body, combinedBody), 
                parameter);
        }

        private class ReplaceParameterVisitor : ExpressionVisitor
        {
            private ParameterExpression _oldParameter;
            private ParameterExpression _newParameter;

            public ReplaceParameterVisitor(ParameterExpression oldParameter, ParameterExpression newParameter)
            {
                _oldParameter = oldParameter;
                _newParameter = newParameter;
            }

            protected override Expression VisitParameter(ParameterExpression node)
            {
                // Parameters are matched by reference, so another parameter with the same name and
                // type is left unchanged.
                return node == _oldParameter ? _newParameter : base.VisitParameter(node);
            }
        }
    }
}
