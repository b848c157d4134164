using System;

namespace VelbeTec.Core.Abstractions;

/// <summary>
/// Marks a startup type as the preferred startup when multiple <see cref="IFunctionStartup"/>
/// implementations exist in the same deployment unit.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
public sealed class DefaultFunctionStartupAttribute : Attribute
{
}
