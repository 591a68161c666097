// Stand-in for DirectShow, part of DirectShow.Stub: the COM side of its objects. A managed object
// gets a native COM identity here (an interface pointer per interface, its vtable built from
// delegates, QueryInterface/AddRef/Release), so that Marshal.GetObjectForIUnknown makes a real
// runtime-callable wrapper of it and the plug-in's [ComImport] interfaces call it as they call
// DirectShow's objects on Windows (Marshal.ReleaseComObject included).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace DirectShow.Stub
{
	delegate int QueryInterfaceFn(IntPtr self, ref Guid iid, out IntPtr itf);
	delegate int Fn(IntPtr self);
	delegate int FnPtr(IntPtr self, IntPtr a);
	delegate int FnInt(IntPtr self, int a);
	delegate int FnPtrPtr(IntPtr self, IntPtr a, IntPtr b);
	delegate int FnPtrInt(IntPtr self, IntPtr a, int b);
	delegate int FnIntOutInt(IntPtr self, int a, out int b);
	delegate int FnOutPtr(IntPtr self, out IntPtr a);
	delegate int FnOutInt(IntPtr self, out int a);
	delegate int FnOutLong(IntPtr self, out long a);
	delegate int FnGuid(IntPtr self, ref Guid a);
	delegate int FnIntPtrPtr(IntPtr self, int a, IntPtr b, IntPtr c);
	delegate int FnPtrIntPtrInt(IntPtr self, IntPtr a, int b, IntPtr c, int d);
	delegate int BufferCBFn(IntPtr self, double time, IntPtr buffer, int length);

	/// <summary>
	/// A managed object with a native COM identity.
	/// </summary>
	abstract class ComObject
	{
		public const int S_OK = 0, S_FALSE = 1;
		public const int E_NOTIMPL = unchecked((int)0x80004001), E_NOINTERFACE = unchecked((int)0x80004002);
		public const int E_POINTER = unchecked((int)0x80004003), E_UNEXPECTED = unchecked((int)0x8000FFFF);
		public const int E_INVALIDARG = unchecked((int)0x80070057);

		public static readonly Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");

		private static readonly List<Delegate> slots = new List<Delegate>();
		private static readonly List<IntPtr> vtables = new List<IntPtr>();
		private static readonly Fn notImplemented = self => E_NOTIMPL;
		private static readonly QueryInterfaceFn queryInterface = QueryInterface;
		private static readonly Fn addRef = self => Call<ComObject>(self, o => o.AddRef());
		private static readonly Fn release = self => Call<ComObject>(self, o => o.Release());

		private readonly Dictionary<Guid, IntPtr> interfaces = new Dictionary<Guid, IntPtr>();
		private readonly List<IntPtr> blocks = new List<IntPtr>();
		private GCHandle handle;
		private int count;

		protected ComObject()
		{
			handle = GCHandle.Alloc(this);
		}

		/// <summary>
		/// Builds a vtable: IUnknown's three slots, then the given ones (null for a slot the program
		/// never calls, which answers E_NOTIMPL). Dual interfaces pass their four IDispatch slots as null.
		/// </summary>
		protected static IntPtr VTable(params Delegate[] methods)
		{
			var all = new List<Delegate> { queryInterface, addRef, release };
			foreach (Delegate d in methods)
				all.Add(d ?? notImplemented);
			IntPtr table = Marshal.AllocHGlobal(all.Count * IntPtr.Size);
			for (int i = 0; i < all.Count; i++)
				Marshal.WriteIntPtr(table, i * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(all[i]));
			lock (slots)
			{
				slots.AddRange(all);
				vtables.Add(table);
			}
			return table;
		}

		/// <summary>
		/// Gives the object an interface pointer with the vtable, answering QueryInterface for the IIDs.
		/// The first one is the object's identity (its IUnknown).
		/// </summary>
		protected void Expose(IntPtr vtable, params Guid[] iids)
		{
			IntPtr block = Marshal.AllocHGlobal(2 * IntPtr.Size);
			Marshal.WriteIntPtr(block, vtable);
			Marshal.WriteIntPtr(block, IntPtr.Size, GCHandle.ToIntPtr(handle));
			blocks.Add(block);
			if (!interfaces.ContainsKey(IID_IUnknown))
				interfaces[IID_IUnknown] = block;
			foreach (Guid iid in iids)
				interfaces[iid] = block;
		}

		/// <summary>
		/// The interface pointer for the IID, with a reference added for the receiver.
		/// </summary>
		public IntPtr Pointer(Guid iid)
		{
			AddRef();
			return interfaces[iid];
		}

		public virtual int AddRef()
		{
			return Interlocked.Increment(ref count);
		}

		/// <summary>
		/// At the last reference the object lets go of its resources and its interface pointers stop
		/// reaching it (the small native blocks stay, so a stale pointer fails instead of crashing).
		/// </summary>
		public virtual int Release()
		{
			int n = Interlocked.Decrement(ref count);
			if (n == 0)
			{
				Detach();
				FinalRelease();
			}
			return n;
		}

		/// <summary>
		/// Cuts the interface pointers off the object, so the object can be collected.
		/// </summary>
		public void Detach()
		{
			foreach (IntPtr block in blocks)
				Marshal.WriteIntPtr(block, IntPtr.Size, IntPtr.Zero);
			if (handle.IsAllocated)
				handle.Free();
		}

		protected virtual void FinalRelease()
		{
		}

		/// <summary>
		/// The stand-in object behind an interface pointer, or null if the pointer is not one of ours.
		/// </summary>
		public static T From<T>(IntPtr itf) where T : ComObject
		{
			if (itf == IntPtr.Zero)
				return null;
			lock (slots)
			{
				if (!vtables.Contains(Marshal.ReadIntPtr(itf)))
					return null;
			}
			IntPtr h = Marshal.ReadIntPtr(itf, IntPtr.Size);
			return h == IntPtr.Zero ? null : GCHandle.FromIntPtr(h).Target as T;
		}

		/// <summary>
		/// Runs a method of the object behind the pointer; an exception becomes a failed HRESULT, as
		/// nothing may cross back into the caller's native frame.
		/// </summary>
		protected static int Call<T>(IntPtr self, Func<T, int> method) where T : ComObject
		{
			T o = From<T>(self);
			if (o == null)
				return E_UNEXPECTED;
			try
			{
				return method(o);
			}
			catch (Exception e)
			{
				return Marshal.GetHRForException(e) < 0 ? Marshal.GetHRForException(e) : E_UNEXPECTED;
			}
		}

		private static int QueryInterface(IntPtr self, ref Guid iid, out IntPtr itf)
		{
			itf = IntPtr.Zero;
			ComObject o = From<ComObject>(self);
			if (o == null)
				return E_UNEXPECTED;
			if (!o.interfaces.ContainsKey(iid))
				return E_NOINTERFACE;
			itf = o.Pointer(iid);
			return S_OK;
		}

		/// <summary>
		/// Writes a name into a fixed WCHAR[128] field (FILTER_INFO, PIN_INFO).
		/// </summary>
		protected static void WriteName(IntPtr field, string name)
		{
			char[] chars = new char[128];
			name.CopyTo(0, chars, 0, Math.Min(name.Length, 127));
			Marshal.Copy(chars, 0, field, 128);
		}
	}
}
