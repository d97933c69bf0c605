// Stand-in for the ReactiveUI.Fody weaver: for every property marked [ReactiveUI.Fody.Helpers.Reactive] on a type
// that implements ReactiveUI.IReactiveObject, the compiler-made setter of the auto-property is rewritten to
//     this.RaiseAndSetIfChanged(ref <backing field>, value, "<Name>");
// so that setting a new value raises PropertyChanging/PropertyChanged. Properties that are not auto-properties are
// reported as errors and left alone.
using System.Collections.Generic;
using System.Linq;
using Fody;
using Mono.Cecil;
using Mono.Cecil.Cil;

public class ModuleWeaver : BaseModuleWeaver
{
    private const string ReactiveAttributeName = "ReactiveUI.Fody.Helpers.ReactiveAttribute";

    public override void Execute()
    {
        MethodReference raiseAndSet = null;

        foreach (var type in ModuleDefinition.GetTypes())
        {
            foreach (var property in type.Properties)
            {
                if (!property.CustomAttributes.Any(a => a.AttributeType.FullName == ReactiveAttributeName))
                {
                    continue;
                }

                if (!ImplementsReactiveObject(type))
                {
                    WriteError($"{type.FullName}.{property.Name}: [Reactive] needs a type that implements ReactiveUI.IReactiveObject.");
                    continue;
                }

                var setter = property.SetMethod;
                var field = setter == null ? null : type.Fields.FirstOrDefault(f => f.Name == $"<{property.Name}>k__BackingField");
                if (setter == null || field == null)
                {
                    WriteError($"{type.FullName}.{property.Name}: [Reactive] needs an auto-property with a setter.");
                    continue;
                }

                raiseAndSet = raiseAndSet ?? FindRaiseAndSetIfChanged();
                var call = new GenericInstanceMethod(raiseAndSet);
                call.GenericArguments.Add(type);
                call.GenericArguments.Add(property.PropertyType);

                var body = setter.Body;
                body.Instructions.Clear();
                body.ExceptionHandlers.Clear();
                var il = body.GetILProcessor();
                il.Append(il.Create(OpCodes.Ldarg_0));
                il.Append(il.Create(OpCodes.Ldarg_0));
                il.Append(il.Create(OpCodes.Ldflda, field));
                il.Append(il.Create(OpCodes.Ldarg_1));
                il.Append(il.Create(OpCodes.Ldstr, property.Name));
                il.Append(il.Create(OpCodes.Call, call));
                il.Append(il.Create(OpCodes.Pop));
                il.Append(il.Create(OpCodes.Ret));
            }
        }
    }

    public override IEnumerable<string> GetAssembliesForScanning()
    {
        yield return "netstandard";
        yield return "mscorlib";
        yield return "System.Runtime";
        yield return "ReactiveUI";
    }

    public override bool ShouldCleanReference => false;

    private static bool ImplementsReactiveObject(TypeDefinition type)
    {
        for (var current = type; current != null; current = current.BaseType?.Resolve())
        {
            if (current.Interfaces.Any(i => i.InterfaceType.FullName == "ReactiveUI.IReactiveObject"))
            {
                return true;
            }
        }

        return false;
    }

    private MethodReference FindRaiseAndSetIfChanged()
    {
        var extensions = FindTypeDefinition("ReactiveUI.IReactiveObjectExtensions");
        var method = extensions.Methods.First(m => m.Name == "RaiseAndSetIfChanged" && m.HasGenericParameters && m.Parameters.Count == 4);
        return ModuleDefinition.ImportReference(method);
    }
}
