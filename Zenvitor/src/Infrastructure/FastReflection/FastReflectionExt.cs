using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Zenvitor.Infrastructure.FastReflection
{
    /// <summary>
    /// Reflection calls through delegates compiled once per member and cached, instead of
    /// MethodInfo.Invoke / FieldInfo.GetValue on every call.
    /// </summary>
    public static class FastReflectionExt
    {
        /// <summary>
        /// One compiled delegate per member. Under a race GetOrAdd may compile twice, but only one
        /// delegate is kept.
        /// </summary>
        private static readonly ConcurrentDictionary<MethodInfo, Func<object, object[], object>> Invokers =
            new ConcurrentDictionary<MethodInfo, Func<object, object[], object>>();

        private static readonly ConcurrentDictionary<FieldInfo, Func<object, object>> Getters =
            new ConcurrentDictionary<FieldInfo, Func<object, object>>();

        public static object FastInvoke(this MethodInfo method, object instance, params object[] parameters)
        {
            return Invokers.GetOrAdd(method, CreateInvoker)(instance, parameters);
        }

        public static object FastGetValue(this FieldInfo field, object instance)
        {
            return Getters.GetOrAdd(field, CreateGetter)(instance);
        }

        private static Func<object, object[], object> CreateInvoker(MethodInfo method)
        {
            var instance = Expression.Parameter(typeof(object), "instance");
            var parameters = Expression.Parameter(typeof(object[]), "parameters");
            // Arguments are read by position. A shorter array throws IndexOutOfRangeException. A
            // null for a value-type parameter throws on unboxing.
            var arguments = method.GetParameters()
                .Select((p, i) => (Expression)Expression.Convert(Expression.ArrayIndex(parameters, Expression.Constant(i)), p.ParameterType))
                .ToArray();
            // Static members get no target, so the instance argument is ignored for them.
            var target = method.IsStatic ? null : Expression.Convert(instance, method.DeclaringType);
            Expression call = Expression.Call(target, method, arguments);
            // Void methods return null so every method fits one delegate shape. Value-type results
            // come back boxed.
            call = method.ReturnType == typeof(void)
                ? (Expression)Expression.Block(call, Expression.Constant(null))
                : Expression.Convert(call, typeof(object));
            return Expression.Lambda<Func<object, object[], object>>(call, instance, parameters).Compile();
        }

        private static Func<object, object> CreateGetter(FieldInfo field)
        {
            var instance = Expression.Parameter(typeof(object), "instance");
            // Field getters follow the same rule: no target for static fields, and value types
            // come back boxed.
            var target = field.IsStatic ? null : Expression.Convert(instance, field.DeclaringType);
            var body = Expression.Convert(Expression.Field(target, field), typeof(object));
            return Expression.Lambda<Func<object, object>>(body, instance).Compile();
        }
    }
}
