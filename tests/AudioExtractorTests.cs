/*
 * Checks only that an AudioExtractor can be constructed and disposed without throwing; nothing is
 * asserted.
 */
using Dynamics.Video.FFMPEG;
using Xunit;

namespace RealtimeVideoProjector.Tests
{
    public class AudioExtractorTests
    {
        [Fact]
        public void ConstructingRegistersFFmpeg()
        {
            // Throws where libavformat is missing.
            using (new AudioExtractor())
            {
            }
        }
    }
}
