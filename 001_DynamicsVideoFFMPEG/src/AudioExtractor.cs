/*
 * Registers FFmpeg formats and codecs on construction and follows the standard IDisposable
 * pattern.
 */
using System;
using System.Runtime.InteropServices;

namespace Dynamics.Video.FFMPEG {
	public class AudioExtractor : IDisposable {
		public AudioExtractor() {
			FFmpeg.av_register_all();
		}
		private void ds() {
		}
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
		}
		public void Dispose() {
			// Passing true tells overrides the call came from user code, not a finalizer.
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
