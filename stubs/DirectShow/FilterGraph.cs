// Stand-in for DirectShow, part of DirectShow.Stub: the Filter Graph Manager (CLSID_FilterGraph) with
// the interfaces the program uses: IGraphBuilder/IFilterGraph (adding, removing and connecting
// filters, through a decoder where needed), IMediaControl (RenderFile and the graph states; Run
// pushes the samples from the current position through the filters until the graph is paused or the
// file ends), IMediaSeeking (frames or 100 ns units), IVideoWindow, IMediaFilter and IMediaEvent.
// There is no clock: samples flow as fast as they are taken, as after SetSyncSource(null).
// ClassFactory makes the stand-in's classes by CLSID.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DirectShow.Stub
{
	class FilterGraph : ComObject
	{
		public static readonly Guid IID_IGraphBuilder = new Guid("56a868a9-0ad4-11ce-b03a-0020af0ba770");
		public static readonly Guid IID_IFilterGraph = new Guid("56a8689f-0ad4-11ce-b03a-0020af0ba770");
		public static readonly Guid IID_IMediaControl = new Guid("56a868b1-0ad4-11ce-b03a-0020af0ba770");
		public static readonly Guid IID_IMediaEvent = new Guid("56a868b6-0ad4-11ce-b03a-0020af0ba770");
		public static readonly Guid IID_IMediaSeeking = new Guid("36b73880-c2c8-11cf-8b46-00805f6cef60");
		public static readonly Guid IID_IVideoWindow = new Guid("56a868b4-0ad4-11ce-b03a-0020af0ba770");
		public static readonly Guid TimeFormatFrame = new Guid("7B785570-8C82-11CF-BC0C-00AA00AC74F6");
		public static readonly Guid TimeFormatMediaTime = new Guid("7B785574-8C82-11CF-BC0C-00AA00AC74F6");

		public const int VFW_E_NOT_FOUND = unchecked((int)0x80040216), VFW_E_CANNOT_CONNECT = unchecked((int)0x80040217);
		public const int VFW_E_CANNOT_RENDER = unchecked((int)0x80040218), VFW_E_ALREADY_CONNECTED = unchecked((int)0x80040204);
		public const int VFW_S_PARTIAL_RENDER = 0x00040242;

		// AddFilter, RemoveFilter, EnumFilters, FindFilterByName, ConnectDirect, Reconnect, Disconnect, SetDefaultSyncSource, Connect
		private static readonly IntPtr graphTable = VTable(new FnPtrPtr(AddFilter), new FnPtr(RemoveFilter), null, null, null, null, null, null, new FnPtrPtr(Connect));
		// IDispatch (4), Run, Pause, Stop, GetState, RenderFile
		private static readonly IntPtr controlTable = VTable(null, null, null, null, new Fn(Run), new Fn(Pause), new Fn(Stop), new FnIntOutInt(GetState), new FnPtr(RenderFile));
		private static readonly IntPtr eventTable = VTable();
		// GetCapabilities, CheckCapabilities, IsFormatSupported, QueryPreferredFormat, GetTimeFormat, IsUsingTimeFormat,
		// SetTimeFormat, GetDuration, GetStopPosition, GetCurrentPosition, ConvertTimeFormat, SetPositions
		private static readonly IntPtr seekingTable = VTable(null, null, new FnGuid(IsFormatSupported), null, null, null, new FnGuid(SetTimeFormat), new FnOutLong(GetDuration), null, new FnOutLong(GetCurrentPosition), null, new FnPtrIntPtrInt(SetPositions));
		// GetClassID, Stop, Pause, Run, GetState, SetSyncSource
		private static readonly IntPtr mediaFilterTable = VTable(null, null, null, null, null, new FnPtr(SetSyncSource));
		private static readonly IntPtr videoWindowTable = VideoWindowTable();

		private readonly List<Filter> filters = new List<Filter>();
		private int state;
		private long position;
		private Guid timeFormat = TimeFormatMediaTime;
		private IEnumerator<Sample> samples;
		private IntPtr owner;
		private int visible = -1;

		public FilterGraph()
		{
			Expose(graphTable, IID_IGraphBuilder, IID_IFilterGraph);
			Expose(controlTable, IID_IMediaControl);
			Expose(eventTable, IID_IMediaEvent);
			Expose(seekingTable, IID_IMediaSeeking);
			Expose(mediaFilterTable, Filter.IID_IMediaFilter, Filter.IID_IPersist);
			Expose(videoWindowTable, IID_IVideoWindow);
		}

		/// <summary>
		/// IVideoWindow: IDispatch (4), then put_Visible at the 17th and put_Owner at the 27th of its own
		/// slots. Without a display, the stand-in keeps what it is given.
		/// </summary>
		private static IntPtr VideoWindowTable()
		{
			var slots = new Delegate[27];
			slots[16] = new FnInt((self, v) => Call<FilterGraph>(self, g => { g.visible = v; return S_OK; }));
			slots[26] = new FnPtr((self, h) => Call<FilterGraph>(self, g => { g.owner = h; return S_OK; }));
			return VTable(slots);
		}

		protected override void FinalRelease()
		{
			foreach (Filter f in filters.ToArray())
				Remove(f);
		}

		private Source FileSource
		{
			get { return (Source)filters.Find(f => f is Source); }
		}

		#region Filters and connections

		private void Add(Filter f, string name)
		{
			f.Name = name;
			f.Graph = this;
			f.AddRef();
			filters.Add(f);
		}

		private void Remove(Filter f)
		{
			foreach (Pin pin in f.Pins)
				Disconnect(pin);
			filters.Remove(f);
			f.Graph = null;
			f.Release();
		}

		private static void Disconnect(Pin pin)
		{
			if (pin.Peer != null)
				pin.Peer.Peer = null;
			pin.Peer = null;
		}

		private static bool Link(Pin output, Pin input)
		{
			if (input.Peer != null || input.Output || !input.Owner.Takes(input, output.Type))
				return false;
			output.Peer = input;
			input.Peer = output;
			input.Type = output.Type;
			input.Owner.Connected(input);
			return true;
		}

		/// <summary>
		/// Connects an output pin to a filter: to its first free input pin that takes the type, and
		/// then renders the filter's own outputs; what cannot be rendered is undone.
		/// </summary>
		private bool ConnectTo(Pin output, Filter f)
		{
			Pin input = f.Pins.Find(p => !p.Output && p.Peer == null && f.Takes(p, output.Type));
			if (input == null || !Link(output, input))
				return false;
			foreach (Pin o in f.Pins)
			{
				if (o.Output && o.Peer == null && !Render(o))
				{
					Disconnect(input);
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Renders an output pin as intelligent connect does: a filter already in the graph first, else
		/// a renderer for the type, else a decoder in between (the AVI decompressor for RGB video).
		/// </summary>
		private bool Render(Pin output)
		{
			foreach (Filter f in filters.ToArray())
				if (f != output.Owner && ConnectTo(output, f))
					return true;
			bool video = output.Type.Major == MediaType.Video;
			foreach (Filter f in new Filter[] { new NullRenderer(false), new AviDecompressor() })
			{
				Add(f, f is NullRenderer ? (video ? "Video Renderer" : "Audio Renderer") : "AVI Decompressor");
				if (ConnectTo(output, f))
					return true;
				Remove(f);
			}
			return false;
		}

		private static int AddFilter(IntPtr self, IntPtr filter, IntPtr name)
		{
			return Call<FilterGraph>(self, g =>
			{
				Filter f = From<Filter>(filter);
				if (f == null)
					return E_POINTER;
				g.Add(f, name == IntPtr.Zero ? "" : Marshal.PtrToStringUni(name));
				return S_OK;
			});
		}

		private static int RemoveFilter(IntPtr self, IntPtr filter)
		{
			return Call<FilterGraph>(self, g =>
			{
				Filter f = From<Filter>(filter);
				if (f == null || !g.filters.Contains(f))
					return VFW_E_NOT_FOUND;
				g.Remove(f);
				return S_OK;
			});
		}

		private static int Connect(IntPtr self, IntPtr pinOut, IntPtr pinIn)
		{
			return Call<FilterGraph>(self, g =>
			{
				Pin output = From<Pin>(pinOut), input = From<Pin>(pinIn);
				if (output == null || input == null)
					return E_POINTER;
				if (output.Peer != null || input.Peer != null)
					return VFW_E_ALREADY_CONNECTED;
				if (Link(output, input))
					return S_OK;
				// Through a decoder, when the input pin does not take the type as it is.
				var decoder = new AviDecompressor();
				g.Add(decoder, "AVI Decompressor");
				if (Link(output, decoder.Pins[0]) && Link(decoder.Pins[1], input))
					return S_OK;
				g.Remove(decoder);
				return VFW_E_CANNOT_CONNECT;
			});
		}

		#endregion

		#region IMediaControl

		/// <summary>
		/// Builds the graph that plays the file: the file source and the rendering of each of its
		/// streams. A stream that no filter takes stays unconnected (a file with no decoder).
		/// </summary>
		private static int RenderFile(IntPtr self, IntPtr file)
		{
			return Call<FilterGraph>(self, g =>
			{
				string name = Marshal.PtrToStringUni(file);
				Source source;
				int hr = Source.Open(name, out source);
				if (hr < 0)
					return hr;
				g.Add(source, name);
				int rendered = 0;
				foreach (Pin pin in source.Pins)
					if (g.Render(pin))
						rendered++;
				g.samples = null;
				return rendered == source.Pins.Count ? S_OK : rendered > 0 ? VFW_S_PARTIAL_RENDER : VFW_E_CANNOT_RENDER;
			});
		}

		/// <summary>
		/// Runs the graph: the samples go through the filters from the current position until the
		/// graph is paused or stopped (a callback may do so) or the streams end; at the end the graph
		/// stays running at the end position, as DirectShow's does.
		/// </summary>
		private static int Run(IntPtr self)
		{
			return Call<FilterGraph>(self, g =>
			{
				g.state = 2;
				Source source = g.FileSource;
				if (source == null)
					return S_OK;
				if (g.samples == null)
					g.samples = source.Samples(g.position);
				while (g.state == 2)
				{
					if (!g.samples.MoveNext())
					{
						g.position = source.Duration;
						break;
					}
					g.position = Math.Max(g.position, g.samples.Current.End);
				}
				return S_OK;
			});
		}

		private static int Pause(IntPtr self)
		{
			return Call<FilterGraph>(self, g => { g.state = 1; return S_OK; });
		}

		private static int Stop(IntPtr self)
		{
			return Call<FilterGraph>(self, g => { g.state = 0; return S_OK; });
		}

		private static int GetState(IntPtr self, int timeout, out int state)
		{
			FilterGraph g = From<FilterGraph>(self);
			state = g == null ? 0 : g.state;
			return g == null ? E_UNEXPECTED : S_OK;
		}

		private static int SetSyncSource(IntPtr self, IntPtr clock)
		{
			return Call<FilterGraph>(self, g => S_OK);
		}

		#endregion

		#region IMediaSeeking

		/// <summary>
		/// 100 ns units to the time format: frames of the video stream, to the nearest since frame
		/// times are truncated to 100 ns, or the units themselves.
		/// </summary>
		private long FromTicks(long ticks)
		{
			MediaStream v = FileSource.Video;
			return timeFormat == TimeFormatFrame ? (ticks * v.Rate + 5000000L * v.Scale) / (10000000L * v.Scale) : ticks;
		}

		private long ToTicks(long value)
		{
			MediaStream v = FileSource.Video;
			return timeFormat == TimeFormatFrame ? value * 10000000L * v.Scale / v.Rate : value;
		}

		private bool Supports(Guid format)
		{
			return format == TimeFormatMediaTime || (format == TimeFormatFrame && FileSource != null && FileSource.Video != null);
		}

		private static int IsFormatSupported(IntPtr self, ref Guid format)
		{
			Guid f = format;
			return Call<FilterGraph>(self, g => g.Supports(f) ? S_OK : S_FALSE);
		}

		private static int SetTimeFormat(IntPtr self, ref Guid format)
		{
			Guid f = format;
			return Call<FilterGraph>(self, g =>
			{
				if (!g.Supports(f))
					return E_INVALIDARG;
				g.timeFormat = f;
				return S_OK;
			});
		}

		private static int GetDuration(IntPtr self, out long duration)
		{
			FilterGraph g = From<FilterGraph>(self);
			duration = (g == null || g.FileSource == null) ? 0 : g.FromTicks(g.FileSource.Duration);
			return g == null ? E_UNEXPECTED : S_OK;
		}

		private static int GetCurrentPosition(IntPtr self, out long current)
		{
			FilterGraph g = From<FilterGraph>(self);
			current = (g == null || g.FileSource == null) ? 0 : g.FromTicks(g.position);
			return g == null ? E_UNEXPECTED : S_OK;
		}

		/// <summary>
		/// Seeks: sets the current position (absolute or relative; the stop position is not kept) and
		/// starts the streams anew from there.
		/// </summary>
		private static int SetPositions(IntPtr self, IntPtr current, int currentFlags, IntPtr stop, int stopFlags)
		{
			return Call<FilterGraph>(self, g =>
			{
				int mode = currentFlags & 3;
				if (mode == 0)
					return S_OK;
				if (current == IntPtr.Zero || g.FileSource == null)
					return E_POINTER;
				long value = g.ToTicks(Marshal.ReadInt64(current));
				g.position = mode == 1 ? value : mode == 2 ? g.position + value : g.position;
				g.samples = null;
				return S_OK;
			});
		}

		#endregion
	}

	/// <summary>
	/// Creates the stand-in's classes by CLSID, as CoCreateInstance would: an IUnknown pointer with
	/// one reference, or zero for a class it does not have.
	/// </summary>
	public static class ClassFactory
	{
		public static IntPtr CreateInstance(Guid clsid)
		{
			ComObject o =
				clsid == new Guid("e436ebb3-524f-11ce-9f53-0020af0ba770") ? new FilterGraph() :
				clsid == new Guid("c1f400a0-3f08-11d3-9f0b-006008039e37") ? new SampleGrabber() :
				clsid == new Guid("c1f400a4-3f08-11d3-9f0b-006008039e37") ? new NullRenderer(true) :
				clsid == new Guid("cf49d4e0-1115-11ce-b03a-0020af0ba770") ? (ComObject)new AviDecompressor() : null;
			return o == null ? IntPtr.Zero : o.Pointer(ComObject.IID_IUnknown);
		}
	}
}
