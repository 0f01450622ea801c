/*
 * Declares an assembly-level attribute that carries one patch-level string, set once through its
 * constructor.
 */
using System;

[AttributeUsage(AttributeTargets.Assembly, Inherited = false)]
[System.Runtime.InteropServices.ComVisible(true)]
public sealed class AssemblyPatchLevelAttribute : Attribute
{
    public AssemblyPatchLevelAttribute(string patchLevel)
    {
        PatchLevel = patchLevel;
    }

    public string PatchLevel { get; }
}
