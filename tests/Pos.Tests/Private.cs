using System.Reflection;

namespace evvoVik.Tests;

/// <summary>Reaches a private member of the program, for the rules that nothing public exposes alone.</summary>
internal static class Private
{
    public static object? Call(Type type, object? target, string name, params object?[] args)
    {
        var method = type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance)
            ?? throw new MissingMethodException(type.Name, name);
        return method.Invoke(target, args);
    }

    public static void Set(Type type, object? target, string name, object? value) =>
        (type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)
            ?? throw new MissingFieldException(type.Name, name)).SetValue(target, value);
}
