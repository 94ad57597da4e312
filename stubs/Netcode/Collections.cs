// Stand-in for Unity.Collections' Allocator: which memory a native buffer is taken from. Here every
// buffer is managed memory, so the kind is only carried along.
namespace Unity.Collections
{
    public enum Allocator { Temp }
}
