// Stand-in for Unity.Collections' Allocator: which memory a native buffer is taken from. Here every
// buffer is managed memory, so the kind is only carried along.
namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }
}
