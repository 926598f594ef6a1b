/*
 * Builder code pushes each object it fills with PushParent and pops it with PopParent once done,
 * so the stack mirrors the nesting being built. Markup extensions in between read the innermost
 * object as their target and walk outward through Parents. When a provider is nested inside
 * another, parents from the outer provider follow its own. Push and pop must stay paired and in
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;

namespace CompiledAvaloniaXaml {
    /// <summary>
    /// The service provider that code-built views hand to markup extensions: it serves the target
    /// being set, the root object and the stack of parents (pushed ones first, then the parent
    /// provider's), and hands every other service on to its parent provider.
    /// </summary>
    public static class XamlIlContext {
        public class Context<T> : IServiceProvider, IProvideValueTarget, IRootObjectProvider, IAvaloniaXamlIlParentStackProvider {
            private readonly IServiceProvider? _parent;
            private readonly List<object> _parents = new();

            public Context(IServiceProvider? parent, T rootObject) {
                _parent = parent;
                RootObject = rootObject;
            }

            public T RootObject { get; }
            public object? IntermediateRoot { get; set; }
            public object? ProvideTargetProperty { get; set; }

            object IRootObjectProvider.RootObject => RootObject!;
            /// <summary>
            /// When IntermediateRoot is set, it stands in for the root here only; RootObject still
            /// returns the real root.
            /// </summary>
            object IRootObjectProvider.IntermediateRootObject => IntermediateRoot ?? RootObject!;
            /// <summary>
            /// With an empty stack the target falls back to the root object.
            /// </summary>
            object IProvideValueTarget.TargetObject => _parents.Count > 0 ? _parents[^1] : RootObject!;
            object IProvideValueTarget.TargetProperty => ProvideTargetProperty!;

            public IEnumerable<object> Parents {
                get {
                    // Walks backwards so the innermost parent comes first: pushing A then B yields
                    // B, A, then the outer provider's parents.
                    for (var i = _parents.Count - 1; i >= 0; i--)
                        yield return _parents[i];
                    if (_parent?.GetService(typeof(IAvaloniaXamlIlParentStackProvider)) is IAvaloniaXamlIlParentStackProvider outer)
                        foreach (var p in outer.Parents)
                            yield return p;
                }
            }

            public void PushParent(object parent) => _parents.Add(parent);

            /// <summary>
            /// RemoveAt(-1) throws on an empty stack, so each pop needs an earlier push.
            /// </summary>
            public void PopParent() => _parents.RemoveAt(_parents.Count - 1);

            public object? GetService(Type serviceType) {
                if (serviceType == typeof(IProvideValueTarget) || serviceType == typeof(IRootObjectProvider)
                    || serviceType == typeof(IAvaloniaXamlIlParentStackProvider))
                    return this;
                return _parent?.GetService(serviceType);
            }
        }
    }
}
