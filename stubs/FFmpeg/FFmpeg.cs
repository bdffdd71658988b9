// Stand-in for FFmpeg's av_register_all: FFmpeg 5 (Debian's libavformat59) registers every format
// by itself and no longer exports that function. This walks the demuxers of libavformat.so.59
// instead, so a machine without FFmpeg fails here as it would with the real call.
using System;
using System.Runtime.InteropServices;

namespace Dynamics.Video.FFMPEG {
	internal static class FFmpeg {
		[DllImport("libavformat.so.59")]
		private static extern IntPtr av_demuxer_iterate(ref IntPtr opaque);

		public static void av_register_all() {
			IntPtr opaque = IntPtr.Zero;
			while (av_demuxer_iterate(ref opaque) != IntPtr.Zero) {
			}
		}
	}
}
