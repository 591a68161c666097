// Stand-in for DirectShow, part of DirectShow.Stub: filters and pins (IBaseFilter, IPin, IEnumPins)
// and the filters the program creates by CLSID: the Sample Grabber (ISampleGrabber, calling
// ISampleGrabberCB.BufferCB for each sample), the Null Renderer and the AVI Decompressor (here for
// uncompressed RGB 24/32-bit video, which it turns into RGB32).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DirectShow.Stub
{
	/// <summary>
	/// A filter (IBaseFilter, IMediaFilter, IPersist) with its pins.
	/// </summary>
	abstract class Filter : ComObject
	{
		public static readonly Guid IID_IBaseFilter = new Guid("56a86895-0ad4-11ce-b03a-0020af0ba770");
		public static readonly Guid IID_IMediaFilter = new Guid("56a86899-0ad4-11ce-b03a-0020af0ba770");
		public static readonly Guid IID_IPersist = new Guid("0000010c-0000-0000-C000-000000000046");

		// GetClassID, Stop, Pause, Run, GetState, SetSyncSource, GetSyncSource, EnumPins, FindPin, QueryFilterInfo
		private static readonly IntPtr table = VTable(null, null, null, null, null, null, null, new FnOutPtr(EnumPins), null, new FnPtr(QueryFilterInfo));

		public string Name = "";
		public FilterGraph Graph;
		public readonly List<Pin> Pins = new List<Pin>();

		protected Filter()
		{
			Expose(table, IID_IBaseFilter, IID_IMediaFilter, IID_IPersist);
		}

		/// <summary>
		/// Whether the input pin takes a connection of the offered type.
		/// </summary>
		public virtual bool Takes(Pin input, MediaType offered)
		{
			return false;
		}

		/// <summary>
		/// Called when an input pin has been connected; a transform sets its output type here.
		/// </summary>
		public virtual void Connected(Pin input)
		{
		}

		/// <summary>
		/// A sample arrives at an input pin.
		/// </summary>
		public virtual void Receive(Pin input, Sample sample)
		{
		}

		protected override void FinalRelease()
		{
			foreach (Pin pin in Pins)
				pin.Detach();
		}

		private static int EnumPins(IntPtr self, out IntPtr pins)
		{
			Filter f = From<Filter>(self);
			pins = f == null ? IntPtr.Zero : new PinEnumerator(f.Pins.ToArray()).Pointer(PinEnumerator.IID);
			return f == null ? E_UNEXPECTED : S_OK;
		}

		/// <summary>
		/// FILTER_INFO: WCHAR achName[128], then IFilterGraph *pGraph (with a reference), null outside a graph.
		/// </summary>
		private static int QueryFilterInfo(IntPtr self, IntPtr info)
		{
			return Call<Filter>(self, f =>
			{
				WriteName(info, f.Name);
				Marshal.WriteIntPtr(info, 256, f.Graph == null ? IntPtr.Zero : f.Graph.Pointer(FilterGraph.IID_IFilterGraph));
				return S_OK;
			});
		}
	}

	/// <summary>
	/// A pin; its references are its filter's, as in DirectShow.
	/// </summary>
	class Pin : ComObject
	{
		public static readonly Guid IID = new Guid("56a86891-0ad4-11ce-b03a-0020af0ba770");
		public const int VFW_E_NOT_CONNECTED = unchecked((int)0x80040209);

		// Connect, ReceiveConnection, Disconnect, ConnectedTo, ConnectionMediaType, QueryPinInfo, QueryDirection
		private static readonly IntPtr table = VTable(null, null, null, new FnOutPtr(ConnectedTo), new FnPtr(ConnectionMediaType), new FnPtr(QueryPinInfo), new FnOutInt(QueryDirection));

		public readonly Filter Owner;
		public readonly bool Output;
		public readonly string Name;
		public Pin Peer;
		public MediaType Type;

		public Pin(Filter owner, bool output, string name)
		{
			Owner = owner;
			Output = output;
			Name = name;
			Expose(table, IID);
		}

		public override int AddRef()
		{
			return Owner.AddRef();
		}

		public override int Release()
		{
			return Owner.Release();
		}

		/// <summary>
		/// Passes a sample on through the connection, if there is one.
		/// </summary>
		public void Deliver(Sample sample)
		{
			Pin peer = Peer;
			if (peer != null)
				peer.Owner.Receive(peer, sample);
		}

		private static int ConnectedTo(IntPtr self, out IntPtr pin)
		{
			Pin p = From<Pin>(self);
			pin = (p == null || p.Peer == null) ? IntPtr.Zero : p.Peer.Pointer(IID);
			return p == null ? E_UNEXPECTED : p.Peer == null ? VFW_E_NOT_CONNECTED : S_OK;
		}

		private static int ConnectionMediaType(IntPtr self, IntPtr pmt)
		{
			return Call<Pin>(self, p =>
			{
				if (p.Peer == null)
					return VFW_E_NOT_CONNECTED;
				p.Type.Write(pmt);
				return S_OK;
			});
		}

		/// <summary>
		/// PIN_INFO: IBaseFilter *pFilter (with a reference), PIN_DIRECTION dir, WCHAR achName[128].
		/// </summary>
		private static int QueryPinInfo(IntPtr self, IntPtr info)
		{
			return Call<Pin>(self, p =>
			{
				Marshal.WriteIntPtr(info, p.Owner.Pointer(Filter.IID_IBaseFilter));
				Marshal.WriteInt32(info, IntPtr.Size, p.Output ? 1 : 0);
				WriteName(new IntPtr(info.ToInt64() + IntPtr.Size + 4), p.Name);
				return S_OK;
			});
		}

		private static int QueryDirection(IntPtr self, out int direction)
		{
			Pin p = From<Pin>(self);
			direction = (p != null && p.Output) ? 1 : 0;
			return p == null ? E_UNEXPECTED : S_OK;
		}
	}

	/// <summary>
	/// IEnumPins over a filter's pins.
	/// </summary>
	class PinEnumerator : ComObject
	{
		public static readonly Guid IID = new Guid("56a86892-0ad4-11ce-b03a-0020af0ba770");

		private static readonly IntPtr table = VTable(new FnIntPtrPtr(Next));

		private readonly Pin[] pins;
		private int index;

		public PinEnumerator(Pin[] pins)
		{
			this.pins = pins;
			Expose(table, IID);
		}

		private static int Next(IntPtr self, int count, IntPtr items, IntPtr fetched)
		{
			return Call<PinEnumerator>(self, e =>
			{
				int n = 0;
				for (; n < count && e.index < e.pins.Length; n++, e.index++)
					Marshal.WriteIntPtr(items, n * IntPtr.Size, e.pins[e.index].Pointer(Pin.IID));
				if (n == 0 && count > 0)
					Marshal.WriteIntPtr(items, IntPtr.Zero);
				if (fetched != IntPtr.Zero)
					Marshal.WriteInt32(fetched, n);
				return n == count ? S_OK : S_FALSE;
			});
		}
	}

	/// <summary>
	/// CLSID_SampleGrabber: takes the media type set by SetMediaType and hands each sample to the
	/// callback's BufferCB (SetCallback with 1) before passing it on.
	/// </summary>
	class SampleGrabber : Filter
	{
		public static readonly Guid IID_ISampleGrabber = new Guid("6B652FFF-11FE-4fce-92AD-0266B5D7C78F");

		// SetOneShot, SetMediaType, GetConnectedMediaType, SetBufferSamples, GetCurrentBuffer, GetCurrentSample, SetCallback
		private static readonly IntPtr table = VTable(null, new FnPtr(SetMediaType), new FnPtr(GetConnectedMediaType), new FnInt(SetBufferSamples), null, null, new FnPtrInt(SetCallback));

		private readonly Pin input, output;
		private MediaType wish = new MediaType();
		private IntPtr callback;
		private int which;
		private BufferCBFn bufferCB;
		private bool bufferSamples;

		public SampleGrabber()
		{
			Pins.Add(input = new Pin(this, false, "Input"));
			Pins.Add(output = new Pin(this, true, "Output"));
			Expose(table, IID_ISampleGrabber);
		}

		public override bool Takes(Pin pin, MediaType offered)
		{
			return pin == input && wish.Takes(offered);
		}

		public override void Connected(Pin pin)
		{
			output.Type = input.Type;
		}

		public override void Receive(Pin pin, Sample sample)
		{
			if (bufferCB != null && which == 1)
			{
				byte[] data = sample.Data;
				GCHandle h = GCHandle.Alloc(data, GCHandleType.Pinned);
				try
				{
					bufferCB(callback, sample.Start / 10000000.0, h.AddrOfPinnedObject(), data.Length);
				}
				finally
				{
					h.Free();
				}
			}
			output.Deliver(sample);
		}

		protected override void FinalRelease()
		{
			base.FinalRelease();
			if (callback != IntPtr.Zero)
				Marshal.Release(callback);
		}

		private static int SetMediaType(IntPtr self, IntPtr pmt)
		{
			return Call<SampleGrabber>(self, g =>
			{
				g.wish = pmt == IntPtr.Zero ? new MediaType() : MediaType.Read(pmt);
				return S_OK;
			});
		}

		private static int GetConnectedMediaType(IntPtr self, IntPtr pmt)
		{
			return Call<SampleGrabber>(self, g =>
			{
				if (g.input.Peer == null)
					return Pin.VFW_E_NOT_CONNECTED;
				g.input.Type.Write(pmt);
				return S_OK;
			});
		}

		private static int SetBufferSamples(IntPtr self, int buffer)
		{
			return Call<SampleGrabber>(self, g =>
			{
				g.bufferSamples = buffer != 0;
				return S_OK;
			});
		}

		/// <summary>
		/// Keeps the callback (ISampleGrabberCB) with a reference. 1 asks for BufferCB, the only one
		/// the stand-in calls; 0 (SampleCB, which needs an IMediaSample) gets no calls.
		/// </summary>
		private static int SetCallback(IntPtr self, IntPtr cb, int which)
		{
			return Call<SampleGrabber>(self, g =>
			{
				if (cb != IntPtr.Zero)
					Marshal.AddRef(cb);
				if (g.callback != IntPtr.Zero)
					Marshal.Release(g.callback);
				g.callback = cb;
				g.which = which;
				// BufferCB is the fifth slot: QueryInterface, AddRef, Release, SampleCB, BufferCB.
				g.bufferCB = cb == IntPtr.Zero ? null : (BufferCBFn)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(Marshal.ReadIntPtr(cb), 4 * IntPtr.Size), typeof(BufferCBFn));
				return S_OK;
			});
		}
	}

	/// <summary>
	/// CLSID_NullRenderer: takes any type and drops the samples. The graph also uses one in place of
	/// the default video or audio renderer, which takes only uncompressed RGB video or PCM audio.
	/// </summary>
	class NullRenderer : Filter
	{
		private readonly bool any;

		public NullRenderer(bool any)
		{
			this.any = any;
			Pins.Add(new Pin(this, false, "In"));
		}

		public override bool Takes(Pin input, MediaType offered)
		{
			return any || offered.IsRgb || offered.IsPcm;
		}
	}

	/// <summary>
	/// CLSID_AVIDec: takes uncompressed RGB 24/32-bit video and gives RGB32 (a 24-bit pixel gets
	/// alpha 255; 32-bit pixels pass as they are). Rows stay bottom-up, as in the file.
	/// </summary>
	class AviDecompressor : Filter
	{
		private readonly Pin input, output;

		public AviDecompressor()
		{
			Pins.Add(input = new Pin(this, false, "XForm In"));
			Pins.Add(output = new Pin(this, true, "XForm Out"));
		}

		public override bool Takes(Pin pin, MediaType offered)
		{
			// biCompression (BITMAPINFOHEADER at 48 in the VIDEOINFOHEADER, the field at 16) is BI_RGB.
			return pin == input && offered.IsRgb && BitConverter.ToInt32(offered.FormatBlock, 64) == 0;
		}

		public override void Connected(Pin pin)
		{
			byte[] format = (byte[])input.Type.FormatBlock.Clone();
			int w = BitConverter.ToInt32(format, 52), h = Math.Abs(BitConverter.ToInt32(format, 56));
			BitConverter.GetBytes((short)32).CopyTo(format, 62);
			BitConverter.GetBytes(w * h * 4).CopyTo(format, 68);
			output.Type = new MediaType { Major = MediaType.Video, Sub = MediaType.RGB32, Format = MediaType.VideoInfo, FormatBlock = format };
		}

		public override void Receive(Pin pin, Sample sample)
		{
			byte[] format = input.Type.FormatBlock;
			int w = BitConverter.ToInt32(format, 52), h = Math.Abs(BitConverter.ToInt32(format, 56)), bits = BitConverter.ToInt16(format, 62);
			output.Deliver(new Sample(sample.Start, sample.End, () => bits == 32 ? sample.Data : ToRgb32(sample.Data, w, h)));
		}

		private static byte[] ToRgb32(byte[] source, int w, int h)
		{
			int stride = (w * 3 + 3) & ~3;
			byte[] result = new byte[w * h * 4];
			for (int y = 0; y < h; y++)
			{
				for (int x = 0, s = y * stride, d = y * w * 4; x < w; x++, s += 3, d += 4)
				{
					result[d] = source[s];
					result[d + 1] = source[s + 1];
					result[d + 2] = source[s + 2];
					result[d + 3] = 255;
				}
			}
			return result;
		}
	}
}
