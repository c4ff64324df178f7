// Stand-in for the protector's runtime that OskKeyboardForm's wrappers name. The runtime itself is
// not part of this source; these members only let the project build and run.
using System;

namespace RuntimeBootstrap
{
    public static class Bootstrapper
    {
        // Nothing to start without the protector.
        public static void Initialize()
        {
        }
    }
}

namespace ResourceStore
{
    public static class ValueReader
    {
        // Holds no values and decodes nothing.
        public static object Read(int id)
        {
            throw new NotSupportedException("The protector's value store is not part of this source.");
        }
    }
}

namespace TypeResolution
{
    public static class TypeResolver
    {
        public static RuntimeTypeHandle ResolveTypeHandle(int token)
        {
            return typeof(TypeResolver).Module.ResolveType(token).TypeHandle;
        }
    }
}
