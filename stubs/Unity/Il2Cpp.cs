// Stand-in for the IL2CPP interop layer (Il2CppInterop.Runtime and Il2CppSystem): managed
// wrappers around "native" objects. A native object here is a pointer with one value store;
// every wrapper made for that pointer reads and writes the same store.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Il2CppInterop.Runtime.InteropTypes {
    public class Il2CppObjectBase {
        static long _last;
        static readonly Dictionary<IntPtr, Dictionary<string, object>> _values = new Dictionary<IntPtr, Dictionary<string, object>>();
        static readonly Dictionary<IntPtr, Il2CppObjectBase> _natives = new Dictionary<IntPtr, Il2CppObjectBase>();

        public IntPtr Pointer { get; }

        // Wraps an existing native object.
        public Il2CppObjectBase(IntPtr pointer) {
            if (!_values.ContainsKey(pointer)) throw new ArgumentException("no native object at " + pointer);
            Pointer = pointer;
        }
        // Makes a new native object; this wrapper is the one of its real class.
        public Il2CppObjectBase() {
            Pointer = new IntPtr(++_last);
            _values[Pointer] = new Dictionary<string, object>();
            _natives[Pointer] = this;
        }

        internal Dictionary<string, object> Values => _values[Pointer];
        internal static Il2CppObjectBase NativeOf(IntPtr p) => _natives.TryGetValue(p, out var o) ? o : null;
        internal Il2CppObjectBase Native() => NativeOf(Pointer);

        protected T Get<T>(T fallback = default, [CallerMemberName] string name = null)
            => Values.TryGetValue(name, out var v) ? (T)v : fallback;
        protected void Set(object value, [CallerMemberName] string name = null) => Values[name] = value;
        // A list kept in the store, made on first use.
        protected List<T> ListOf<T>(string name) {
            if (!Values.TryGetValue(name, out var v)) Values[name] = v = new List<T>();
            return (List<T>)v;
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays {
    using Il2CppInterop.Runtime.InteropTypes;

    public class Il2CppReferenceArray<T> : Il2CppObjectBase, IEnumerable<T> where T : Il2CppObjectBase {
        public Il2CppReferenceArray(IntPtr pointer) : base(pointer) { }
        public Il2CppReferenceArray(T[] items) : base() { Set((T[])items.Clone(), "items"); }
        T[] Items => Get<T[]>(new T[0], "items");
        public int Length => Items.Length;
        public T this[int i] { get => Items[i]; set => Items[i] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Il2CppInterop.Runtime {
    public static class Il2CppType {
        public static Il2CppSystem.Type From(System.Type type) => new Il2CppSystem.Type(type);
    }
}

namespace Il2CppSystem {
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase {
        public Object(IntPtr pointer) : base(pointer) { }
        public Object() : base() { }
    }

    public class Type : Object {
        public Type(IntPtr pointer) : base(pointer) { }
        public Type(System.Type managed) : base() { Managed = managed; }
        internal System.Type Managed { get => Get<System.Type>(); set => Set(value); }
    }
}
