/*
 * Value types shared by the COM interop declarations: the filter run state, seeking flag and
 * capability bits, and event codes, plus a delegate that reads a float from a byte buffer.
 */
using System.Runtime.InteropServices;

namespace NiVE2.PresetPlugin.Utils
{
    /// <summary>
    /// Reads one float value from data starting at pos; each implementation defines how the bytes
    /// are interpreted.
    /// </summary>
    public delegate float GetMapData(byte[] data, int pos);

    /// <summary>
    /// Implicit values count up from zero: Stopped 0, Paused 1, Running 2, matching what GetState
    /// reports.
    /// </summary>
    [ComVisible(false)]
    enum FilterState
    {
        Stopped = 0,
        Paused,
        Running
    }

    /// <summary>
    /// The low two bits hold a positioning mode, and the higher bits are independent flags combined
    /// with bitwise or.
    /// </summary>
    enum AMSeekingFlags
    {
        NoPositioning = 0x00,
        AbsolutePositioning = 0x01,
        RelativePositioning = 0x02,
        IncrementalPositioning = 0x03,
        /// <summary>
        /// Mask over the mode bits: flags &amp; 0x03 gives the mode, so IncrementalPositioning
        /// shares the mask's value.
        /// </summary>
        PositioningBitsMask = 0x03,
        SeekToKeyFrame = 0x04,
        ReturnTime = 0x08,
        Segment = 0x10,
        NoFlush = 0x20,
    }

    /// <summary>
    /// Each capability is a single bit, so a capability set is tested with bitwise and.
    /// </summary>
    [ComVisible(false)]
    enum AMSeekingCapabilities
    {
        CanSeekAbsolute = 0x0001,
        CanSeekForwards = 0x0002,
        CanSeekBackwards = 0x0004,
        CanGetCurrentPos = 0x0008,
        CanGetStopPos = 0x0010,
        CanGetDuration = 0x0020,
        CanPlayBackwards = 0x0040,
        CanDoSegments = 0x0080,
        Source = 0x0100
    }

    /// <summary>
    /// Most codes are offsets from EC_SYSTEMBASE, and the numbering has gaps that are left
    /// unassigned.
    /// </summary>
    enum ECEventCode
    {
        EC_SYSTEMBASE = 0x00,
        EC_COMPLETE = EC_SYSTEMBASE + 0x01,
        EC_USERABORT = EC_SYSTEMBASE + 0x02,
        EC_ERRORABORT = EC_SYSTEMBASE + 0x03,
        EC_TIME = EC_SYSTEMBASE + 0x04,
        EC_REPAINT = EC_SYSTEMBASE + 0x05,
        EC_STREAM_ERROR_STOPPED = EC_SYSTEMBASE + 0x06,
        EC_STREAM_ERROR_STILLPLAYING= EC_SYSTEMBASE + 0x07,
        EC_ERROR_STILLPLAYING= EC_SYSTEMBASE + 0x08,
        EC_PALETTE_CHANGED= EC_SYSTEMBASE + 0x09,
        EC_VIDEO_SIZE_CHANGED= EC_SYSTEMBASE + 0x0A,
        EC_QUALITY_CHANGE= EC_SYSTEMBASE + 0x0B,
        EC_SHUTTING_DOWN= EC_SYSTEMBASE + 0x0C,
        EC_CLOCK_CHANGED= EC_SYSTEMBASE + 0x0D,
        EC_PAUSED= EC_SYSTEMBASE + 0x0E,
        EC_OPENING_FILE= EC_SYSTEMBASE + 0x10,
        EC_BUFFERING_DATA= EC_SYSTEMBASE + 0x11,
        EC_FULLSCREEN_LOST= EC_SYSTEMBASE + 0x12,
        EC_ACTIVATE= EC_SYSTEMBASE + 0x13,
        EC_NEED_RESTART= EC_SYSTEMBASE + 0x14,
        EC_WINDOW_DESTROYED= EC_SYSTEMBASE + 0x15,
        EC_DISPLAY_CHANGED= EC_SYSTEMBASE + 0x16,
        EC_STARVATION= EC_SYSTEMBASE + 0x17,
        EC_OLE_EVENT= EC_SYSTEMBASE + 0x18,
        EC_NOTIFY_WINDOW= EC_SYSTEMBASE + 0x19,
        EC_STREAM_CONTROL_STOPPED= EC_SYSTEMBASE + 0x1A,
        EC_STREAM_CONTROL_STARTED= EC_SYSTEMBASE + 0x1B,
        EC_END_OF_SEGMENT= EC_SYSTEMBASE + 0x1C,
        EC_SEGMENT_STARTED= EC_SYSTEMBASE + 0x1D,
        EC_LENGTH_CHANGED= EC_SYSTEMBASE + 0x1E,
        EC_DEVICE_LOST= EC_SYSTEMBASE + 0x1F,
        EC_SAMPLE_NEEDED= EC_SYSTEMBASE + 0x20,
        EC_PROCESSING_LATENCY= EC_SYSTEMBASE + 0x21,
        EC_SAMPLE_LATENCY= EC_SYSTEMBASE + 0x22,
        EC_SCRUB_TIME= EC_SYSTEMBASE + 0x23,
        EC_STEP_COMPLETE= EC_SYSTEMBASE + 0x24,
        EC_TIMECODE_AVAILABLE= EC_SYSTEMBASE + 0x30,
        EC_EXTDEVICE_MODE_CHANGE= EC_SYSTEMBASE + 0x31,
        EC_STATE_CHANGE= EC_SYSTEMBASE + 0x32,
        EC_GRAPH_CHANGED= EC_SYSTEMBASE + 0x50,
        EC_CLOCK_UNSET= EC_SYSTEMBASE + 0x51,
        EC_VMR_RENDERDEVICE_SET= EC_SYSTEMBASE + 0x53,
        /// <summary>
        /// User codes start at a fixed value that does not depend on EC_SYSTEMBASE.
        /// </summary>
        EC_USER= 0x8000
    }
}
