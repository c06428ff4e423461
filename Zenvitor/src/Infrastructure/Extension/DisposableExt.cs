using System;
using System.Linq.Expressions;
using System.Threading;

namespace Zenvitor.Infrastructure.Extension
{
    public static class DisposableExt
    {
        /// <summary>Disposes the item when the token is cancelled (at once if it already is).</summary>
        public static T DisposeWith<T>(this T item, CancellationToken token) where T : IDisposable
        {
            if (item != null)
            {
                token.Register(item.Dispose);
            }
            return item;
        }

        /// <summary>The member name of an expression such as o =&gt; o.Name.</summary>
        public static string ExtractPropertyName<TInstance, TProperty>(this Expression<Func<TInstance, TProperty>> expression)
        {
            var body = expression.Body;
            if (body is UnaryExpression unary && unary.NodeType == ExpressionType.Convert) body = unary.Operand;
            if (body is MemberExpression member) return member.Member.Name;
            throw new ArgumentException("The expression does not name a property: " + expression, nameof(expression));
        }
    }
}
