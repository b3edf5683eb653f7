/*
 * Declares the attribute, and applies it once per game assembly, so this assembly can reach their
 * non-public members.
 */
using System.Runtime.CompilerServices;

[assembly: IgnoresAccessChecksTo("Assembly-CSharp")]
[assembly: IgnoresAccessChecksTo("UnityEngine.CoreModule")]

namespace System.Runtime.CompilerServices;

/// <summary>
/// Repeatable so that each target assembly gets its own attribute.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
internal sealed class IgnoresAccessChecksToAttribute : Attribute
{
    /// <summary>
    /// The name is read from the attribute's metadata, so the body needs nothing.
    /// </summary>
    public IgnoresAccessChecksToAttribute(string assemblyName)
    {
    }
}
