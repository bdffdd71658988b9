/*
 * Tests the media helpers on fresh folders: StageMoveMedia copies a file into the MediaFiles
 * folder beside the show file and keeps a copy already there, and StageLoadVideo finds a bare file
 * name in that folder before the stage is initialized and returns -1.
 */
using System.IO;
using VideoBas;
using Xunit;

namespace RealtimeVideoProjector.Tests
{
    public class BaseTests
    {
        [Fact]
        public void MoveMediaCopiesIntoMediaFilesAndKeepsAnExistingFile()
        {
            string show = Path.Combine(TestFiles.NewFolder(), "show.rtd");
            string media = Path.Combine(TestFiles.NewFolder(), "clip.rtv");
            File.WriteAllText(media, "first");

            Assert.Equal("clip.rtv", Base.StageMoveMedia(show, media));
            File.WriteAllText(media, "second");
            // The second move of changed contents still returns the bare name, but the moved file
            // read back below keeps the first text.
            Assert.Equal("clip.rtv", Base.StageMoveMedia(show, media));

            string moved = Path.Combine(Path.GetDirectoryName(show), "MediaFiles", "clip.rtv");
            Assert.Equal("first", File.ReadAllText(moved));
            Assert.True(Base.StageCheckVideoPath(show, moved));
            // The source file is still in its own folder, not under the show's, so the check is
            // false for it.
            Assert.False(Base.StageCheckVideoPath(show, media));
        }

        [Fact]
        public void LoadVideoBeforeInitFindsTheFileInMediaFilesAndReturnsNoHandle()
        {
            string show = Path.Combine(TestFiles.NewFolder(), "show.rtd");
            Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(show), "MediaFiles"));
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(show), "MediaFiles", "clip.rtv"), "");

            // A missing file would open a message box; this one is found in MediaFiles.
            Assert.Equal(-1, Base.StageLoadVideo(0, "clip.rtv", show));
        }
    }
}
