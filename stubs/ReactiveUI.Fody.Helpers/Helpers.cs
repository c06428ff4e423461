// Stand-in for ReactiveUI.Fody.Helpers (not served on NuGet here): only the members this app calls.
// The weaver in stubs/ReactiveUI.Fody gives these attributes their effect at build time.
using System;
using System.Linq.Expressions;
using System.Reactive.Concurrency;
using System.Reflection;

namespace ReactiveUI.Fody.Helpers
{
    /// <summary>The auto-property's setter raises PropertyChanging/PropertyChanged when the value changes.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ReactiveAttribute : Attribute
    {
    }

    /// <summary>The auto-property's getter returns the value of the helper ToPropertyEx made for it.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ObservableAsPropertyAttribute : Attribute
    {
    }

    public static class ObservableAsPropertyExtensions
    {
        /// <summary>
        /// Makes the helper for an [ObservableAsProperty] property and stores it in the
        /// "$Name" field the weaver added; a property with its own body gets no field.
        /// </summary>
        public static ObservableAsPropertyHelper<TRet> ToPropertyEx<TObj, TRet>(this IObservable<TRet> item, TObj source,
            Expression<Func<TObj, TRet>> property, TRet initialValue = default, bool deferSubscription = false, IScheduler scheduler = null)
            where TObj : class, IReactiveObject
        {
            var body = property.Body is UnaryExpression unary ? unary.Operand : property.Body;
            var member = ((MemberExpression)body).Member;
            var helper = item.ToProperty(source, member.Name, initialValue, deferSubscription, scheduler);
            member.DeclaringType.GetField("$" + member.Name, BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(source, helper);
            return helper;
        }
    }
}
