using System;

namespace SpellBrigadeHourglassMage.Core;

/// <summary>
/// Climbing from an object to find something context-specific.
/// Pure plumbing - the caller supplies the parent/child accessors so Il2Cpp transforms and game roots both fit.
/// </summary>
public static class TreeWalk
{
    /// <summary>Walks downward - <c>node</c>, its children, theirs - until <c>get</c> returns non-null.</summary>
    public static TResult? Below<TNode, TResult>(TNode node, Func<TNode, int> childCount, Func<TNode, int, TNode> child, Func<TNode, TResult?> get) where TNode : class where TResult : class
    {
        // The node itself is tested before any child, so the first match in depth-first pre-order
        // wins.
        TResult? found = get(node);
        if (found != null) return found;
        // childCount runs once per node. Recursion goes as deep as the tree does.
        for (int i = 0, n = childCount(node); i < n; i++)
        {
            found = Below(child(node, i), childCount, child, get);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>Walks upward - <c>node</c> itself, then each parent - until <c>get</c> returns non-null.</summary>
    public static TResult? Above<TNode, TResult>(TNode node, Func<TNode, TNode?> parent, Func<TNode, TResult?> get) where TNode : class where TResult : class
    {
        // A null start returns null without calling get. The walk stops at the first parent that
        // is null.
        for (TNode? cur = node; cur != null; cur = parent(cur))
        {
            TResult? found = get(cur);
            if (found != null) return found;
        }
        return null;
    }
}
