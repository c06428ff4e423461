// Stand-in for the ReactiveUI.Fody weaver (not served on NuGet here): weaves [Reactive] and [ObservableAsProperty].
using System.Collections.Generic;
using System.Linq;
using Fody;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

/// <summary>
/// [Reactive] auto-property: the setter becomes this.RaiseAndSetIfChanged(ref backingField, value, name).
/// [ObservableAsProperty] auto-property: a "$Name" helper field is added and the getter returns its
/// Value, or the backing field while no helper is set. Properties with their own bodies, and [Reactive]
/// ones of classes that are no IReactiveObject, stay as they are.
/// </summary>
public class ModuleWeaver : BaseModuleWeaver
{
    public override IEnumerable<string> GetAssembliesForScanning()
    {
        yield return "ReactiveUI";
    }

    public override void Execute()
    {
        var raiseAndSet = ModuleDefinition.ImportReference(FindTypeDefinition("ReactiveUI.IReactiveObjectExtensions")
            .Methods.Single(m => m.Name == "RaiseAndSetIfChanged"));
        var helperType = ModuleDefinition.ImportReference(FindTypeDefinition("ReactiveUI.ObservableAsPropertyHelper`1"));
        var getValue = ModuleDefinition.ImportReference(helperType.Resolve().Properties.Single(p => p.Name == "Value").GetMethod);

        foreach (var type in ModuleDefinition.GetTypes().ToList())
        {
            var self = type.HasGenericParameters ? type.MakeGenericInstanceType(type.GenericParameters.ToArray()) : (TypeReference)type;
            foreach (var property in type.Properties)
            {
                var backing = type.Fields.FirstOrDefault(f => f.Name == $"<{property.Name}>k__BackingField");
                if (backing == null || backing.IsStatic) continue;
                var backingRef = new FieldReference(backing.Name, backing.FieldType, self);

                if (HasAttribute(property, "ReactiveUI.Fody.Helpers.ReactiveAttribute") && property.SetMethod != null)
                {
                    if (!IsReactiveObject(type))
                    {
                        WriteWarning($"{type.FullName}.{property.Name}: [Reactive] left as it is, the class is no IReactiveObject.");
                        continue;
                    }
                    var call = new GenericInstanceMethod(raiseAndSet);
                    call.GenericArguments.Add(self);
                    call.GenericArguments.Add(backing.FieldType);
                    var il = Rewrite(property.SetMethod);
                    il.Emit(OpCodes.Ldarg_0);
                    il.Emit(OpCodes.Ldarg_0);
                    il.Emit(OpCodes.Ldflda, backingRef);
                    il.Emit(OpCodes.Ldarg_1);
                    il.Emit(OpCodes.Ldstr, property.Name);
                    il.Emit(OpCodes.Call, call);
                    il.Emit(OpCodes.Pop);
                    il.Emit(OpCodes.Ret);
                }

                if (HasAttribute(property, "ReactiveUI.Fody.Helpers.ObservableAsPropertyAttribute") && property.GetMethod != null)
                {
                    var fieldType = helperType.MakeGenericInstanceType(property.PropertyType);
                    var field = new FieldDefinition("$" + property.Name, FieldAttributes.Private | FieldAttributes.NotSerialized, fieldType);
                    type.Fields.Add(field);
                    var fieldRef = new FieldReference(field.Name, fieldType, self);
                    var value = new MethodReference(getValue.Name, getValue.ReturnType, fieldType) { HasThis = true };
                    var il = Rewrite(property.GetMethod);
                    var noHelper = il.Create(OpCodes.Ldarg_0);
                    il.Emit(OpCodes.Ldarg_0);
                    il.Emit(OpCodes.Ldfld, fieldRef);
                    il.Emit(OpCodes.Brfalse_S, noHelper);
                    il.Emit(OpCodes.Ldarg_0);
                    il.Emit(OpCodes.Ldfld, fieldRef);
                    il.Emit(OpCodes.Callvirt, value);
                    il.Emit(OpCodes.Ret);
                    il.Append(noHelper);
                    il.Emit(OpCodes.Ldfld, backingRef);
                    il.Emit(OpCodes.Ret);
                }
            }
        }
    }

    private static ILProcessor Rewrite(MethodDefinition method)
    {
        method.Body.Instructions.Clear();
        method.Body.Variables.Clear();
        method.Body.ExceptionHandlers.Clear();
        method.DebugInformation.SequencePoints.Clear();
        return method.Body.GetILProcessor();
    }

    private static bool HasAttribute(PropertyDefinition property, string name) =>
        property.CustomAttributes.Any(a => a.AttributeType.FullName == name);

    private static bool IsReactiveObject(TypeDefinition type)
    {
        for (var t = type; t != null; t = t.BaseType?.Resolve())
        {
            if (t.Interfaces.Any(i => i.InterfaceType.FullName == "ReactiveUI.IReactiveObject")) return true;
        }
        return false;
    }
}
