/*
 * Drives the real game through Harness, with a Music folder it generates itself, to check the
 * music chooser. The tests cover opening the chooser with LeftControl or the left shoulder button,
 * playing a chosen song, album or playlist, moving through the queue with the next-track key and
 * button, and letting the playing spectrum set the fractal colour scale. The static constructor
 * builds the library before any test runs, and it points HOME at the folder so the game's library
 * is looked up there. Each script yields frame counts or nested scripts, and its assertions run
 * between yields. Game state is read by reflection on private fields and on MonoGame's own
 * MediaPlayer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Xunit;

namespace Fractalus.Tests
{
    public class MusicTests
    {
        /// <summary>
        /// A Music folder of tones under a home of its own: Alpha and Beta by Ann on the album
        /// First (Jazz), Gamma by Bob on Second (Rock), the playlist Mix of Gamma and Alpha, and the
        /// playlist Void, whose one song is missing.
        /// </summary>
        static MusicTests()
        {
            // A fresh temporary home keeps the user's own music out of the library.
            string Home = Directory.CreateTempSubdirectory("fractalus").FullName, Music = Path.Combine(Home, "Music");
            Directory.CreateDirectory(Music);
            foreach (var (File, Title, Artist, Album, Genre, Frequency) in new[] {
                ("a.ogg", "Alpha", "Ann", "First", "Jazz", 440), ("b.ogg", "Beta", "Ann", "First", "Jazz", 660), ("c.ogg", "Gamma", "Bob", "Second", "Rock", 880) })
            {
                // WaitForExit makes sure each tagged 20-second sine exists before the library
                // scans the folder.
                Process.Start("ffmpeg", $"-loglevel error -f lavfi -i sine=frequency={Frequency}:duration=20 -metadata title={Title} -metadata artist={Artist} -metadata album={Album} -metadata genre={Genre} -c:a libvorbis {Path.Combine(Music, File)}").WaitForExit();
            }
            // The "#EXTM3U" line is skipped as a comment, and the paths resolve against Music, so
            // Mix holds Gamma and then Alpha.
            File.WriteAllLines(Path.Combine(Music, "Mix.m3u"), new[] { "#EXTM3U", "c.ogg", "a.ogg" });
            // missing.ogg is not a song of the library, so Void ends up with no songs.
            File.WriteAllLines(Path.Combine(Music, "Void.m3u"), new[] { "missing.ogg" });
            Environment.SetEnvironmentVariable("HOME", Home);
            // Clearing this makes the Music folder be found from the new home alone.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        }

        /// <summary>A property of MonoGame's own MediaPlayer, which the game's stand-in hands on to.</summary>
        static T Player<T>(string property)
        {
            return (T)typeof(MediaQueue).Assembly.GetType("Microsoft.Xna.Framework.Media.MediaPlayer").GetProperty(property).GetValue(null);
        }

        static string Playing
        {
            // This gives null unless something is playing, so an assertion can check for a song
            // name or for nothing.
            get { return Player<MediaState>("State") == MediaState.Playing ? Player<MediaQueue>("Queue").ActiveSong.Name : null; }
        }

        static INarrowingSelection Chosen(Harness h)
        {
            // The last selected item is the one entered most recently.
            return h.Get<INarrowingSelection>("_MediaLibraries").SelectedItems.Last();
        }

        /// <summary>Moves down the chooser's open column to the item at the index, then into it.</summary>
        static IEnumerable<object> Choose(Harness h, int index)
        {
            int LineSpacing = h.Get<SpriteFont>("_SmallMenuFont").LineSpacing;
            h.Key(Keys.Down, true);
            // The list scrolls up as Y goes negative. For example, a Y of -2.6 line spacings gives
            // (int)(2.6 + 0.5), which is 3. The key stays down until that index is reached.
            yield return h.Until(() => (int)(-h.Get<Vector2>("ChoosingMusicPos").Y / LineSpacing + 0.5f) >= index);
            h.Key(Keys.Down, false);
            int Depth = h.Get<INarrowingSelection>("_MediaLibraries").SelectedItems.Count();
            h.Key(Keys.Right, true);
            // A longer selection confirms that Right entered the item, instead of relying on a
            // fixed wait.
            yield return h.Until(() => h.Get<INarrowingSelection>("_MediaLibraries").SelectedItems.Count() > Depth);
            h.Key(Keys.Right, false);
            yield return 2;
        }

        static IEnumerable<object> ChooseAndPlay(Harness h, string expected, params int[] path)
        {
            // The first press opens the chooser, and the second one closes it and plays what was
            // chosen.
            yield return h.Press(Keys.LeftControl);
            Assert.True(h.Get<bool>("ChoosingMusic"));
            foreach (int Index in path)
                yield return Choose(h, Index);
            Assert.Equal(expected, Chosen(h).Name);
            yield return h.Press(Keys.LeftControl);
            Assert.False(h.Get<bool>("ChoosingMusic"));
        }

        [Fact]
        public void TheChooserPlaysASongOfTheLibraryOrOfTheGame()
        {
            Harness.Play(ChooseSongScript);
        }

        IEnumerable<object> ChooseSongScript(Harness h)
        {
            // The library, Artists, Ann, Songs, Beta.
            yield return ChooseAndPlay(h, "Beta", 0, 0, 0, 1, 1);
            Assert.Equal("Beta", Playing);

            // Music by Kevin MacLeod, Cipher.
            yield return ChooseAndPlay(h, "Cipher", 1, 0);
            Assert.Equal("Cipher", Playing);
        }

        [Fact]
        public void TheGamepadChoosesAnAlbumAndTheNextTrackButtonsMoveThroughIt()
        {
            Harness.Play(ChooseAlbumScript);
        }

        IEnumerable<object> ChooseAlbumScript(Harness h)
        {
            yield return h.Press(Buttons.LeftShoulder);
            yield return h.Press(Buttons.A);
            yield return h.Press(Buttons.A);
            Assert.Equal("Artists", Chosen(h).Name);
            // After B, the last selected item is no longer Artists.
            yield return h.Press(Buttons.B);
            Assert.NotEqual("Artists", Chosen(h).Name);
            // The stick pushed up moves the list up, to the library's third column, Albums.
            int LineSpacing = h.Get<SpriteFont>("_SmallMenuFont").LineSpacing;
            h.Move(Axis.LeftY, -1);
            // This uses the same rounding as Choose. Index 2 is the library's third column,
            // Albums.
            yield return h.Until(() => (int)(-h.Get<Vector2>("ChoosingMusicPos").Y / LineSpacing + 0.5f) >= 2);
            h.Move(Axis.LeftY, 0);
            yield return h.Press(Buttons.A);
            yield return h.Press(Buttons.A);
            Assert.Equal("First", Chosen(h).Name);
            yield return h.Press(Buttons.LeftShoulder);
            // First was built from songs sorted by path, a.ogg before b.ogg, so Alpha plays first.
            Assert.Equal("Alpha", Playing);

            yield return h.Press(Keys.N);
            Assert.Equal("Beta", Playing);
            // The album holds only two songs, so moving past Beta comes back to Alpha.
            yield return h.Press(Buttons.RightShoulder);
            Assert.Equal("Alpha", Playing);
        }

        [Fact]
        public void TheKeyboardPlaysNothingFromAnEmptyPlaylistAndTheNextTrackKeyThenDoesNothing()
        {
            Harness.Play(EmptyPlaylistScript);
        }

        IEnumerable<object> EmptyPlaylistScript(Harness h)
        {
            // The library, Playlists, Void.
            yield return ChooseAndPlay(h, "Void", 0, 3, 1);
            // Void has no songs, so nothing plays, and the next-track key has nothing to move to.
            Assert.Equal(MediaState.Stopped, Player<MediaState>("State"));
            yield return h.Press(Keys.N);
            Assert.Equal(MediaState.Stopped, Player<MediaState>("State"));
        }

        [Fact]
        public void APlaylistPlaysAndItsSpectrumSetsTheColourScales()
        {
            Harness.Play(PlaylistScript);
        }

        IEnumerable<object> PlaylistScript(Harness h)
        {
            // With nothing playing, the keys set the scales.
            h.Key(Keys.Delete, true);
            // Delete lowers red only while nothing plays.
            yield return h.Until(() => h.Get<Vector3>("FractalColourScale").X == 0);
            h.Key(Keys.Delete, false);

            // The library, Playlists, Mix.
            yield return ChooseAndPlay(h, "Mix", 0, 3, 0);
            // Gamma plays first because c.ogg is Mix's first entry.
            Assert.Equal("Gamma", Playing);
            // An 880 Hz tone falls in the lowest third of the spectrum, which sets red.
            yield return h.Until(() => h.Get<Vector3>("FractalColourScale").X > 0);
            Vector3 Scale = h.Get<Vector3>("FractalColourScale");
            // Red has to dominate green and blue more than tenfold.
            Assert.True(Scale.X > 10 * Scale.Y && Scale.X > 10 * Scale.Z);

            // Stopping MonoGame's player directly makes nothing play again, so Insert can raise
            // red back to at least 1.
            typeof(MediaQueue).Assembly.GetType("Microsoft.Xna.Framework.Media.MediaPlayer").GetMethod("Stop").Invoke(null, null);
            h.Key(Keys.Insert, true);
            yield return h.Until(() => h.Get<Vector3>("FractalColourScale").X >= 1);
            h.Key(Keys.Insert, false);
        }
    }
}
