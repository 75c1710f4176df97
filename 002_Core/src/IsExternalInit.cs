namespace System.Runtime.CompilerServices
{
    // The compiler needs this type for the init accessors of records; .NET Framework 4.8 does not have it.
    internal static class IsExternalInit
    {
    }
}
